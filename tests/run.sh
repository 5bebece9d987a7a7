#!/usr/bin/env bash
# Builds the program and the stand-ins, then runs the tests under Mono and Xvfb with their own settings and device
# folders, and prints one closing line with the counts.
set -uo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
bash "$root/stubs/winapi/build.sh" "$tmp/lib" || exit 1
dotnet build "$root/stubs/CassieServer" -nologo -v q -clp:ErrorsOnly || exit 1
# The build that the server stand-in offers to "Check for updates": this one at a higher version.
dotnet build "$root/src/MicSoundboard.csproj" -p:Version=99.0.0 -o "$tmp/update" -nologo -v q -clp:ErrorsOnly || exit 1
export APP_UPDATE_BUILD="$tmp/update/MicSoundboard.exe"
export LD_LIBRARY_PATH="$tmp/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export XDG_CONFIG_HOME="$tmp/config" AUDIO_DEVICES_DIR="$tmp/devices"
export CASSIE_SERVER_DIR="$root/stubs/CassieServer"
xvfb-run -a -s "-screen 0 1280x1024x24" dotnet test "$root/tests" -nologo 2>&1 | tee "$tmp/out" | grep -vE ': warning |^\s*$'
rc=${PIPESTATUS[0]}
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+), Skipped: +([0-9]+).*/tests: \2 passed, \1 failed, \3 skipped/p' "$tmp/out" | tail -n 1
exit "$rc"
