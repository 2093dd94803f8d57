#!/usr/bin/env bash
# The serial line to the sensor stand-in (a stand-in, not a device): builds the program, the
# stand-in (stubs/Sensor.cs) and the modem-control shim (stubs/ptyshim.c), joins the stand-in to a
# pty linked at /dev/ttyUSB0 with socat, runs the given command with the shim preloaded, then stops
# the line and the stand-in.  Usage: bash stubs/serial-line.sh COMMAND [ARG...]
set -eu
here=$(cd "$(dirname "$0")" && pwd)
exe="$here/../src/bin/Debug/net48/WelvoNex.exe"
out="$here/bin"
mkdir -p "$out"
dotnet build "$here/../src" -nologo -v q -clp:ErrorsOnly
gcc -shared -fPIC -o "$out/ptyshim.so" "$here/ptyshim.c" -ldl
mcs -nologo -r:"$exe" -out:"$out/Sensor.exe" "$here/Sensor.cs"
cp "$exe" "$out/"
socat pty,raw,echo=0,link=/dev/ttyUSB0 EXEC:"mono $out/Sensor.exe" &
line=$!
trap 'rc=$?; kill $line 2>/dev/null; wait $line 2>/dev/null || true; exit $rc' EXIT
for i in $(seq 50); do [ -e /dev/ttyUSB0 ] && break; sleep 0.1; done
LD_PRELOAD="$out/ptyshim.so" "$@"
