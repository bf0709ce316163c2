#!/usr/bin/env bash
# Builds and runs the tests, each test class in a process of its own (the headless platform and the
# devtools keep process-wide state), with a fresh data folder and on an X display of its own.
# The last line sums the runs: "Failed: N, Passed: N".
set -u
cd "$(dirname "$0")/.."
dotnet build tests/Zaldelin.Tests.csproj -nologo -v q || exit 1
failed=0 passed=0 status=0
for class in $(grep -rhoE "^public (sealed )?class \w+Tests\b" tests --include=*.cs | awk '{print $NF}' | sort -u); do
    log="$(mktemp)"
    XDG_DATA_HOME="$(mktemp -d)" xvfb-run -a -s "-screen 0 1400x900x24" \
        dotnet test tests/Zaldelin.Tests.csproj --no-build --filter "FullyQualifiedName~.$class." 2>&1 | tee "$log"
    [ "${PIPESTATUS[0]}" -eq 0 ] || status=1
    summary="$(grep -E 'Failed: +[0-9]+, Passed: +[0-9]+' "$log" | tail -n 1)"
    [ -n "$summary" ] || { echo "$class: no test summary"; status=1; }
    failed=$((failed + $(sed -nE 's/.*Failed: +([0-9]+).*/\1/p' <<<"$summary" | grep . || echo 0)))
    passed=$((passed + $(sed -nE 's/.*Passed: +([0-9]+).*/\1/p' <<<"$summary" | grep . || echo 0)))
done
echo "Failed: $failed, Passed: $passed"
exit $status
