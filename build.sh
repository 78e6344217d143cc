#!/usr/bin/env bash
# Builds every project of "Back end" and runs all the tests.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build BackEnd.slnx -c Release
dotnet test BackEnd.slnx -c Release --no-build
