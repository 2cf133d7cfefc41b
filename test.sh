#!/usr/bin/env bash
# The README's test command: builds the library, the example and the tests, puts the stand-ins
# of stubs/ in place with the environment they need, and runs all tests.
set -euo pipefail
cd "$(dirname "$0")"
export TEMP="${TEMP:-/tmp}"
# The stand-ins keep their state (driver store, device list, tasks, packages) under SystemRoot, made anew each run.
export SystemRoot="$TEMP/CommonUtilsWindows"
rm -rf "$SystemRoot"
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
# The tracing service (localhost:8082) and the named-pipe server (pipe CommonUtilsPipe) run
# beside the tests and are stopped when this script ends.
dotnet build stubs/Servers
dotnet stubs/Servers/bin/Debug/net10.0/Servers.dll CommonUtilsPipe > "$TEMP/CommonUtilsServers.log" 2>&1 &
servers=$!
trap 'kill $servers 2>/dev/null' EXIT
for _ in $(seq 100); do grep -q Listening "$TEMP/CommonUtilsServers.log" && break; sleep 0.2; done
grep -q Listening "$TEMP/CommonUtilsServers.log" || { cat "$TEMP/CommonUtilsServers.log"; exit 1; }
dotnet test tests/CommonUtils.Tests
