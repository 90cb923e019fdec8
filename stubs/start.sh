#!/usr/bin/env bash
# Starts the launcher against the stand-ins: builds it, starts the What's New database and the update
# server stand-in, then runs ObvirexLauncher.exe under Mono (under xvfb-run where there is no display).
# Arguments go to update-server.sh: --newer-launcher tries the self-update.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build src -nologo -v q -clp:ErrorsOnly
bash stubs/whatsnew-db.sh
rm -f stubs/out/www/launcher.json
bash stubs/update-server.sh "$@" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
while [ ! -f stubs/out/www/launcher.json ]; do sleep 0.2; done
run=(mono)
[ -n "${DISPLAY:-}" ] || run=(xvfb-run -a mono)
"${run[@]}" src/bin/Debug/net48/ObvirexLauncher.exe
