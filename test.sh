#!/usr/bin/env bash
# Builds the library and its tests, then runs the tests under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"

need=""
for package in mono-complete xvfb xauth libgdiplus; do
    dpkg -s "$package" >/dev/null 2>&1 || need="$need $package"
done
if [ -n "$need" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $need
fi

dotnet build tests/DigitalWM.Tests.csproj -nologo -v q
dotnet build example/DigitalWM.Example.csproj -nologo -v q
gcc -shared -fPIC -O2 -o tests/bin/Debug/net48/libkernel32.so stubs/kernel32/kernel32.c

packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
export XDG_DATA_HOME=$(mktemp -d)
log=$(mktemp)
status=0
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Debug/net48/DigitalWM.Tests.dll -noshadow 2>&1 | tee "$log" || status=$?

total=$(sed -n 's/.*Total: \([0-9]*\).*/\1/p' "$log" | tail -1)
failed=$(sed -n 's/.*Errors: \([0-9]*\), Failed: \([0-9]*\).*/\1 \2/p' "$log" | tail -1 | awk '{ print $1 + $2 }')
total=${total:-0}
failed=${failed:-0}
echo "tests: $((total - failed)) passed, $failed failed"
rm -rf "$XDG_DATA_HOME" "$log"
if [ "$status" -ne 0 ] || [ "$failed" -ne 0 ] || [ "$total" -eq 0 ]; then
    exit 1
fi
