#!/usr/bin/env bash
# Restores, builds and runs every test under Mono (under Xvfb when there is no display).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build LantaRel.sln -c Debug -nologo -v q
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net4*/xunit.console.exe | tail -n 1)
export MONO_IOMAP=all
wrap=""
[ -z "${DISPLAY:-}" ] && wrap="xvfb-run -a"
set +e
$wrap mono "$runner" tests/bin/Debug/net48/LantaRel.Tests.dll -noshadow -parallel none | tee /tmp/lantarel-tests.log
rc=${PIPESTATUS[0]}
set -e
line=$(grep -E "Total: [0-9]+" /tmp/lantarel-tests.log | tail -n 1)
total=$(echo "$line" | sed -E 's/.*Total: ([0-9]+).*/\1/')
failed=$(echo "$line" | sed -E 's/.*Failed: ([0-9]+).*/\1/')
errors=$(echo "$line" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
echo "$((total - failed)) passed, $((failed + errors)) failed"
exit $rc
