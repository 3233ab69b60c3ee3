#!/usr/bin/env bash
# Builds the solution and runs every test under Mono (net48), with Xvfb for Windows Forms.
set -o pipefail
cd "$(dirname "$0")/.."
xvfb-run -a dotnet test PrintProcessing.slnx "$@" 2>&1 | tee /tmp/printprocessing-test.log
rc=${PIPESTATUS[0]}
sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\).*/\2 passed, \1 failed/p' /tmp/printprocessing-test.log | tail -1
exit $rc
