#!/usr/bin/env bash
# Builds every project of "Back end" and runs all the tests.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build BackEnd.slnx -c Release
log=$(mktemp)
status=0
dotnet test BackEnd.slnx -c Release --no-build 2>&1 | tee "$log" || status=$?
# The closing line: the totals of every test assembly.
sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\), Skipped: *\([0-9]*\).*/\1 \2 \3/p' "$log" |
  awk '{f+=$1; p+=$2; s+=$3} END {printf "%d passed, %d failed, %d skipped\n", p, f, s}'
rm -f "$log"
exit $status
