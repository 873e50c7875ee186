#!/bin/bash
# Builds the application and its tests, (re)starts the host with ./start.sh, and runs the tests against it.
set -e
cd "$(dirname "$0")"
dotnet build tests/ServerYB.Tests -nologo -v q
./start.sh
dotnet test tests/ServerYB.Tests --no-build
