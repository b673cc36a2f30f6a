#!/usr/bin/env bash
# Builds the program, starts the stand-in server (stubs/StandInServer) on 127.0.0.1:8088, then starts
# LantaRel under Mono (under Xvfb when there is no display). The stand-in stops when the program exits.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build LantaRel.sln -nologo -v q
export MONO_IOMAP=all
mono stubs/StandInServer/bin/StandInServer.exe --port 8088 --data stubs/StandInServer/data &
server=$!
trap 'kill $server 2>/dev/null' EXIT
if [ -z "${DISPLAY:-}" ]; then
  xvfb-run -a -s "-screen 0 1280x900x24" mono LantaRel/bin/Debug/net48/LantaRel.exe "$@"
else
  mono LantaRel/bin/Debug/net48/LantaRel.exe "$@"
fi
