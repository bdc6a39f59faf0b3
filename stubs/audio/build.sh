#!/usr/bin/env bash
# Builds the native stand-ins into stubs/build: the audio engine library under the file names
# mmdevapi.dll and ole32.dll (found through LD_LIBRARY_PATH), the music player binary Spotify, and
# SpotifyJukeboxAgent, a copy of the Mono runtime binary: the agent started through it carries its
# own name for itself and for other processes, as on Windows, so a second launch sees it running.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out="$here/../build"
mkdir -p "$out"
gcc -O2 -Wall -shared -fPIC -o "$out/mmdevapi.dll" "$here/audio_stub.c" -lpthread
ln -sf mmdevapi.dll "$out/ole32.dll"
gcc -O2 -Wall -o "$out/Spotify" "$here/spotify_stub.c"
cp -L "$(command -v mono)" "$out/SpotifyJukeboxAgent"
