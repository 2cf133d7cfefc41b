#!/usr/bin/env bash
# The README's test command: builds the library, the example and the tests, puts the stand-ins
# of stubs/ in place with the environment they need, and runs all tests.
set -euo pipefail
cd "$(dirname "$0")"
export TEMP="${TEMP:-/tmp}"
# The pnputil and cfgmgr32 stand-ins keep their driver store and device list under SystemRoot.
export SystemRoot="$TEMP/CommonUtilsWindows"
mkdir -p "$SystemRoot/INF" stubs/bin
gcc -shared -fPIC -o stubs/bin/cfgmgr32.dll stubs/cfgmgr32.c
export LD_LIBRARY_PATH="$PWD/stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
# stubs/ on PATH: pnputil.exe, and xdg-open, which .NET hands URLs to.
export PATH="$PWD/stubs:$PATH"
# WingetWrapper looks for "<LocalApplicationData>/Microsoft\WindowsApps\winget.exe", one file name here.
export XDG_DATA_HOME="$SystemRoot/LocalAppData"
mkdir -p "$XDG_DATA_HOME"
cp stubs/winget.exe "$XDG_DATA_HOME/Microsoft\WindowsApps\winget.exe"
# The test project copies stubs/WindowsPowerShell into its output folder, the tests' current folder,
# where OsExecute looks for WindowsPowerShell/v1.0/powershell.exe.
dotnet build example
dotnet test tests/CommonUtils.Tests
