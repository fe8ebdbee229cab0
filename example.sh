#!/usr/bin/env bash
# Builds and runs the example program, with the stand-in payment service in the background.
# ./example.sh [public-key.pem licence.json]   (on a machine with no display: xvfb-run -a ./example.sh)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out="$here/example/bin/Debug/net48"

dotnet build "$here/example/DigitalWM.Example.csproj" -nologo -v q
dotnet build "$here/stubs/PayServer/PayServer.csproj" -nologo -v q
gcc -shared -fPIC -O2 -o "$out/libkernel32.so" "$here/stubs/kernel32/kernel32.c"

mono "$here/stubs/PayServer/bin/Debug/net48/PayServer.exe" http://127.0.0.1:5080/ &
server=$!
trap 'kill $server' EXIT
mono "$out/DigitalWM.Example.exe" "$@"
