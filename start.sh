#!/usr/bin/env bash
# Builds the launcher and its stand-ins, starts the stub server on 127.0.0.1:8787 and opens the
# launcher against it, on the current display or, without one, under Xvfb.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
cd "$root"
bash stubs/build.sh
dotnet build src -nologo -v quiet -clp:ErrorsOnly
launcher="$root/src/bin/Debug"
mkdir -p "$launcher/dxvk"
cp stubs/dxvk/d3d9.dll "$launcher/dxvk/d3d9.dll"
dotnet stubs/server/bin/Release/net10.0/StubServer.dll --port 8787 --root "$root/stubs" &
server=$!
trap 'kill "$server" 2>/dev/null' EXIT
for _ in $(seq 50); do curl -sf http://127.0.0.1:8787/api/health >/dev/null && break; sleep 0.2; done
export LD_LIBRARY_PATH="$root/stubs/win32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then
    mono "$launcher/LordeLio.exe" "$@"
else
    xvfb-run -a -s "-screen 0 1600x1000x24" mono "$launcher/LordeLio.exe" "$@"
fi
# A self-update starts the new launcher and closes the old one: the server stays up while it runs.
while pgrep -f "$launcher/LordeLio.exe" >/dev/null; do sleep 1; done
