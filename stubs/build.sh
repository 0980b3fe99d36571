#!/usr/bin/env bash
# Builds the local stand-ins: native game/anti-cheat programs, the kernel32 stand-in and the web server.
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
gcc -O2 -Wall -o "$here/client/AMo.exe" "$here/native/amo.c"
gcc -O2 -Wall -o "$here/client/start_protected_game.exe" "$here/native/start_protected_game.c"
gcc -O2 -Wall -o "$here/client/EasyAntiCheat/EasyAntiCheat_EOS_Setup.exe" "$here/native/eac_setup.c"
gcc -O2 -Wall -shared -fPIC -o "$here/win32/libkernel32.so" "$here/win32/kernel32.c"
out="$(dotnet build "$here/server" -c Release -nologo -v quiet 2>&1)" || { echo "$out"; exit 1; }
echo "stubs built in $here"
