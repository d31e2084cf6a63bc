#!/usr/bin/env bash
# Builds src/, the Google stand-in in stubs/ and the tests, then runs the tests with xunit's
# console runner under Mono. Prints "N passed, N failed"; exits non-zero on a failure or when no
# test ran.
set -uo pipefail
cd "$(dirname "$0")"
dotnet build tests/Welnelio.Tests/Welnelio.Tests.csproj -nologo -v quiet || exit 1
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
log=$(mktemp)
mono "$runner" tests/Welnelio.Tests/bin/Debug/net48/Welnelio.Tests.dll 2>&1 | tee "$log"
status=${PIPESTATUS[0]}
summary=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*' "$log" | tail -n 1)
rm -f "$log"
read -r total errors failed <<<"$(echo "$summary" | tr -cs '0-9' ' ')"
total=${total:-0}; errors=${errors:-0}; failed=${failed:-0}
echo "$((total - errors - failed)) passed, $((errors + failed)) failed"
if [ "$total" -eq 0 ]; then echo "no test ran"; exit 1; fi
exit "$status"
