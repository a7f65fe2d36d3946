#!/bin/bash
# Builds the program and its tests, runs the tests under Mono and Xvfb with a per-user folder of
# their own, and ends with a line "N passed, N failed".
cd "$(dirname "$0")"
dotnet build tests -c Release -nologo -v q || { echo "0 passed, 1 failed"; exit 1; }
mcs -out:tests/bin/Release/net48/members.exe stubs/members.cs || { echo "0 passed, 1 failed"; exit 1; }
export XDG_DATA_HOME=$(mktemp -d) PATH="$PWD/stubs:$PATH"
runner=$(dotnet nuget locals global-packages -l | sed "s/^[^/]*//")/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
xvfb-run -a -s "-screen 0 1024x768x24" mono "$runner" tests/bin/Release/net48/Cunpianxia.Tests.dll -parallel none -noappdomain | tee /tmp/cpx-tests.$$
rc=${PIPESTATUS[0]}
line=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' /tmp/cpx-tests.$$ | tail -1)
rm -rf "$XDG_DATA_HOME" /tmp/cpx-tests.$$
read total errors failed skipped <<< "$(echo "$line" | grep -o '[0-9]*' | xargs)"
[ -n "$total" ] || { echo "0 passed, 1 failed"; exit 1; }
echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed"
[ "$rc" = 0 ] && [ $((errors + failed)) = 0 ]
