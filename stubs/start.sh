#!/usr/bin/env bash
# Starts the program on this machine's stand-ins: builds the program (against the audio endpoint stand-in) and the
# Windows API stand-in, starts the CASSIE server stand-in in the background, and runs the program under Mono
# (under xvfb-run when there is no DISPLAY). The program's arguments are passed on.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
tmp=${TMPDIR:-/tmp}
export AUDIO_DEVICES_DIR=${AUDIO_DEVICES_DIR:-$tmp/audio-devices}
pads=${PADS_DIR:-$tmp/remote-pads}
port=${CASSIE_PORT:-8780}
mkdir -p "$AUDIO_DEVICES_DIR" "$pads"

dotnet build "$root/src/MicSoundboard.csproj" -nologo -v q
dotnet build "$root/stubs/CassieServer" -nologo -v q
bash "$root/stubs/winapi/build.sh" "$root/stubs/winapi/out"
export LD_LIBRARY_PATH="$root/stubs/winapi/out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"

server_args=(--urls "http://127.0.0.1:$port" --pads "$pads")
[[ -n ${APP_UPDATE_FILE:-} ]] && server_args+=(--app "$APP_UPDATE_FILE")
dotnet "$root/stubs/CassieServer/bin/Debug/net10.0/CassieServer.dll" "${server_args[@]}" > "$tmp/cassie-server.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
echo "CASSIE server stand-in: http://127.0.0.1:$port (log: $tmp/cassie-server.log); devices: $AUDIO_DEVICES_DIR"

cd "$root/src/bin/Debug/net48"
if [[ -n ${DISPLAY:-} ]]; then mono MicSoundboard.exe "$@"; else xvfb-run -a mono MicSoundboard.exe "$@"; fi
