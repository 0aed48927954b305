#!/usr/bin/env bash
# Starts LocalDisp against the stand-in devices: builds the serial line library, the program and
# the stand-in devices, attaches one stand-in device of each type to a pty of its own, linked as
# /dev/ttyUSB0, /dev/ttyUSB1, ... (root is needed to make those links), and starts the program with
# the line library preloaded, under Xvfb where there is no display.
set -euo pipefail
cd "$(dirname "$0")/.."
gcc -shared -fPIC -O2 -o stubs/serial/libserialpty.so stubs/serial/serialpty.c -ldl
dotnet build -nologo -v q LocalDisp/LocalDisp.csproj
dotnet build -nologo -v q stubs/devices/StandInDevice.csproj
trap 'kill $(jobs -p) 2>/dev/null' EXIT
n=0
for type in Corus SevcD EK260 mElcor2 PRIZ SPG741; do
  socat PTY,link=/dev/ttyUSB$n,raw,echo=0 "EXEC:mono stubs/devices/bin/Debug/net48/StandInDevice.exe $type /dev/ttyUSB$n" &
  echo "$type on /dev/ttyUSB$n"
  n=$((n + 1))
done
export LD_PRELOAD=$PWD/stubs/serial/libserialpty.so
if [ -n "${DISPLAY:-}" ]; then
  mono LocalDisp/bin/Debug/net48/LocalDisp.exe
else
  xvfb-run -a mono LocalDisp/bin/Debug/net48/LocalDisp.exe
fi
