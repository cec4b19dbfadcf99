#!/usr/bin/env bash
# Starts the launcher here: builds it, sets up the stand-ins (stubs/setup.sh), writes a stand-in game
# install into .stand-in/game (kept between runs, so its launcher_config.json and launcher_prefs.json
# can be edited), points SystemRoot at a stand-in Windows folder of its own, and runs the launcher
# under Xvfb from the game folder. Each line typed on standard input reaches the window as a page
# message; each message the window posts comes out on standard output. Build output goes to stderr.
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$repo/src" -nologo -v q >&2
bash "$repo/stubs/setup.sh" >&2
game=$repo/.stand-in/game
[ -f "$game/fifazf.exe" ] || dotnet "$repo/stubs/Fixtures/bin/Debug/net10.0/Fixtures.dll" install "$game" "$repo/stubs/fifazf.exe"
export SystemRoot=$repo/.stand-in/windows
mkdir -p "$SystemRoot/System32/drivers/etc"
cd "$game"
exec xvfb-run -a mono "$repo/src/bin/Debug/net48/FO3_Launcher.exe"
