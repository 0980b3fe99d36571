#!/usr/bin/env bash
# Builds the launcher, its stand-ins and the tests, then runs every test under Mono and Xvfb.
# Ends with the line "N passed, N failed".
set -uo pipefail
root=$(cd "$(dirname "$0")" && pwd)
cd "$root"
bash stubs/build.sh >/dev/null || exit 1
dotnet build tests/LordeLio.Tests -nologo -v quiet -clp:ErrorsOnly || exit 1
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48" -name xunit.console.exe | head -n 1)
# Each run gets its own home, so stores, DPAPI keys and reports start empty.
home=$(mktemp -d)
trap 'rm -rf "$home"' EXIT
mkdir -p "$home/Desktop"
output="$home/xunit.log"
HOME="$home" XDG_DATA_HOME="$home/.local/share" XDG_CONFIG_HOME="$home/.config" \
    LD_LIBRARY_PATH="$root/stubs/win32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" MONO_IOMAP=all \
    xvfb-run -a -s "-screen 0 1600x1000x24" \
    mono "$runner" tests/LordeLio.Tests/bin/Debug/LordeLio.Tests.dll -parallel none -noshadow 2>&1 | tee "$output"
summary=$(grep -E "Total: [0-9]+" "$output" | tail -n 1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
if [ -z "$summary" ]; then total=0; failed=0; errors=1; skipped=0; fi
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
[ "$((failed + errors))" -eq 0 ] && [ "$total" -gt 0 ]
