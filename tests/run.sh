#!/usr/bin/env bash
# Runs the xunit console runner inside the host stand-in and ends with "N passed, N failed".
set -u
dir=$1
root=$(cd "$(dirname "$0")/.." && pwd)
export GARDALIA_HOST_HOME=${GARDALIA_HOST_HOME:-$(mktemp -d)}
export GARDALIA_HOST_EVENTS=$GARDALIA_HOST_HOME/events
out=${GARDALIA_TEST_XML:-$(mktemp)}
# The tests run in a network namespace of their own, where the service's port and the LAN test's
# link meet no other program.
export GARDALIA_TEST_NETNS=1
unshare -n sh -c 'ip link set lo up && exec "$@"' sh "$root/stubs/host/gardalia-host" --exec "$dir/xunit.console.exe" "$dir/Gardalia.Tests.dll" -noappdomain -nocolor -xml "$out" \
    | grep -v '^host: '
rc=${PIPESTATUS[0]}
total=$(grep -o 'total="[0-9]*"' "$out" | head -1 | tr -dc 0-9)
failed=$(grep -o 'failed="[0-9]*"' "$out" | head -1 | tr -dc 0-9)
errors=$(grep -o 'errors="[0-9]*"' "$out" | head -1 | tr -dc 0-9)
skipped=$(grep -o 'skipped="[0-9]*"' "$out" | head -1 | tr -dc 0-9)
total=${total:-0}; failed=${failed:-0}; errors=${errors:-0}; skipped=${skipped:-0}
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
[ "$rc" -eq 0 ] && [ "$total" -gt 0 ] && [ $((failed + errors)) -eq 0 ]
