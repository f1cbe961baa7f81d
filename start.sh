#!/usr/bin/env bash
# Builds everything, starts the server stand-in on 127.0.0.1 and the launcher under Mono.
# Without a DISPLAY it starts Xvfb on :99. A game folder holding only the game stand-in is made
# in out/game/ (choose out/game/rf4_x64.exe in the launcher). Arguments go to the launcher.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
out=$root/out
source "$root/env.sh"
for project in stubs/server/StandInServer.csproj stubs/game/StandInGame.csproj RF4Launcher/RF4Launcher.csproj; do
    dotnet build "$root/$project" -nologo -v q >"$out/build.log" || { cat "$out/build.log"; exit 1; }
done
mkdir -p "$out/game"; [ -f "$out/game/rf4_x64.exe" ] || cp "$out/StandInGame/rf4_x64.exe" "$out/game/"
if [ -z "${DISPLAY:-}" ]; then Xvfb :99 -screen 0 1280x800x24 >/dev/null 2>&1 & export DISPLAY=:99; sleep 1; fi
data=${XDG_DATA_HOME:-$HOME/.local/share}/RF4Launcher
start_server "$out" 127.0.0.1 "$data/endpoints.json"
trap 'kill $server_pid 2>/dev/null || true' EXIT
mono "$out/RF4Launcher/RF4Launcher.exe" "$@"
