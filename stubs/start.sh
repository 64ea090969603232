#!/usr/bin/env bash
# Starts the launcher against the stand-ins in this folder: builds it, makes a first release of
# the stand-in game when stubs/releases is empty, serves the releases on 127.0.0.1, writes
# launcher.cfg beside the built exe, and runs the launcher with mono (under Xvfb with no display).
set -euo pipefail
if [ -z "${DISPLAY:-}" ]; then exec xvfb-run -a "$0" "$@"; fi
stubs="$(cd "$(dirname "$0")" && pwd)"
releases="$stubs/releases"
port="${PORT:-8765}"

dotnet build "$stubs/../src/Misfire.Launcher" -c Release -v quiet -nologo
exe="$stubs/../src/Misfire.Launcher/bin/Release/net48/Misfire-Launcher.exe"

mkdir -p "$releases"
if [ -z "$(ls -A "$releases")" ]; then
    mkdir -p "$releases/v1/Misfire_Data"
    mcs -nologo -out:"$releases/v1/Misfire.exe" "$stubs/Game.cs"
    echo "level one" > "$releases/v1/Misfire_Data/level1.txt"
    echo "level two" > "$releases/v1/Misfire_Data/level2.txt"
    echo "The first build of Misfire: two levels." > "$releases/v1/notes.txt"
fi

python3 "$stubs/github.py" --root "$releases" --port "$port" &
server=$!
trap 'kill $server' EXIT
until (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null; do kill -0 $server; sleep 0.2; done

printf 'api=http://127.0.0.1:%s\nowner=example-owner\nrepo=misfire\n' "$port" > "$(dirname "$exe")/launcher.cfg"
export PATH="$stubs:$PATH"
mono "$exe"
# a launcher that updated itself goes on in a new process: wait for it
while pgrep -f "Misfire-Launcher.exe --updated" > /dev/null; do sleep 1; done
