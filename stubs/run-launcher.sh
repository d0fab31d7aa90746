#!/usr/bin/env bash
# Starts the mod launcher against the stand-ins in this folder: builds what is needed, makes the
# sample game and release under a scratch folder, serves the release over HTTP on 127.0.0.1, starts
# two game servers, puts the notepad.exe stand-in on PATH and stops them all when the window closes.
# Usage: bash stubs/run-launcher.sh [SCRATCH_DIR]   (default /tmp/bbdirttown-sample, made on the first run)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=$(cd "$here/.." && pwd)
scratch=${1:-/tmp/bbdirttown-sample}
http_port=${HTTP_PORT:-8765}
exe="$root/src/Launcher/bin/Debug/net48/BBDirtTownLauncher.exe"

dotnet build "$root/src/Launcher" -v q -nologo
game="$scratch/library/steamapps/common/Dirt Town"
# The sample is made once, so that what the launcher did to it is still there at the next start; delete the folder to start over.
if [ ! -f "$scratch/www/dirttown/manifest.json" ]; then
    mkdir -p "$scratch"
    cc -O2 -o "$scratch/dirttown.exe" "$here/dirttown.c"
    python3 "$here/make_sample.py" "$scratch" --exe "$scratch/dirttown.exe" --server "BnB official=127.0.0.1:27801"
fi

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
python3 -m http.server "$http_port" --bind 127.0.0.1 --directory "$scratch/www" >"$scratch/http.log" 2>&1 & pids+=($!)
python3 "$here/game_server.py" --port 27801 --name "Quarry Open" --players 5 --max 16 --release 0.9 & pids+=($!)
# Not listed: add it by hand with "Add server..." as 127.0.0.1:27802 (its password is anything).
python3 "$here/game_server.py" --port 27802 --name "Night Diggers" --players 2 --max 8 --password --release 0.8 & pids+=($!)
echo "url=http://127.0.0.1:$http_port/dirttown/manifest.json" > "$(dirname "$exe")/launcher.ini"
sleep 1

cd "$(dirname "$exe")"
PATH="$here:$PATH" MONO_IOMAP=all mono "$exe" --game "$game"
