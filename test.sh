#!/usr/bin/env bash
# The README's test command: builds the library, the example and the tests, puts the stand-ins
# of stubs/ in place with the environment they need, and runs all tests.
set -euo pipefail
cd "$(dirname "$0")"
export TEMP="${TEMP:-/tmp}"
dotnet build example
dotnet test tests/CommonUtils.Tests
