#!/usr/bin/env bash
# ./run.sh test: builds and runs the tests. ./run.sh start: starts the program with the instrument
# stand-in attached (under Xvfb where there is no display). See README.md for the stand-ins.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -o stubs/modem-lines.so stubs/modem-lines.c -ldl
export LD_PRELOAD="$PWD/stubs/modem-lines.so"
case "${1:-start}" in
test)
    xvfb-run -a dotnet test ;;
start)
    dotnet build src
    stubs/atmos-device --memory stubs/sample-memory.txt &
    device=$!
    trap 'kill $device' EXIT
    if [ -n "${DISPLAY:-}" ]; then
        mono src/bin/Debug/net48/Read_Atmos.exe
    else
        xvfb-run -a mono src/bin/Debug/net48/Read_Atmos.exe
    fi ;;
esac
