#!/usr/bin/env bash
# Starts the agent with its stand-ins: builds what is missing, adds the relay host line, starts the
# relay stand-in and the stand-in music player, then the agent through the Mono copy named after it
# (under xvfb-run when there is no display); ends what it started when the agent exits.
# Usage: bash stubs/start.sh [file.wav the player plays] [client build file the relay offers]
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
[ -x stubs/build/Spotify ] && [ -x stubs/build/SpotifyJukeboxAgent ] || bash stubs/audio/build.sh
grep -q "relay.example" /etc/hosts || echo "127.0.0.1 relay.example" >> /etc/hosts
dotnet build SpotifyJukeboxAgent.slnx -nologo -v q
exe="$root/src/bin/Debug/net48/SpotifyJukeboxAgent.exe"
wav=$(realpath "${1:-stubs/build/tone.wav}")
[ -f "$wav" ] || sox -n -r 48000 -c 2 -b 16 "$wav" synth 10 sine 1000 vol -20dB
mono stubs/relay/bin/Debug/net48/relay.exe "${2:-$exe}" &
relay=$!
stubs/build/Spotify "$wav" &
player=$!
trap 'kill $relay $player 2>/dev/null || true' EXIT
sleep 1
cd src
export LD_LIBRARY_PATH="$root/stubs/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
if [ -n "${DISPLAY:-}" ]; then
  "$root/stubs/build/SpotifyJukeboxAgent" "$exe"
else
  xvfb-run -a -s "-screen 0 1280x900x24" "$root/stubs/build/SpotifyJukeboxAgent" "$exe"
fi
