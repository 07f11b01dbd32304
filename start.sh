#!/usr/bin/env bash
# Starts the portal's stand-in (stubs/PortalStub) on 127.0.0.1 and then the program under the
# current DISPLAY, with a settings folder whose "servers" entry lists the stand-in's address.
# Extra arguments go to the program (-tray, -cabinet). Options of the stand-in: PORTAL_OPTIONS.
set -euo pipefail
cd "$(dirname "$0")"
PORT="${PORT:-8765}"
RUN="${SELLALOR_RUN:-$HOME/.sellalor-run}"
export XDG_CONFIG_HOME="$RUN/config"
dotnet build Sellalor.sln -v q -nologo >/dev/null
settings="$XDG_CONFIG_HOME/ZALRAREL PRO100 Viewer/settings.ini"
mkdir -p "$(dirname "$settings")"
touch "$settings"
grep -q '^servers=' "$settings" || echo "servers=http://127.0.0.1:$PORT" >> "$settings"
mono stubs/PortalStub/bin/Debug/net48/PortalStub.exe --port "$PORT" --data "$RUN/portal" \
  --account demo:demo123 --folders "Кухни,Шкафы" ${PORTAL_OPTIONS:-} &
stub=$!
trap 'kill $stub 2>/dev/null' EXIT
sleep 1
echo "stand-in account: server http://127.0.0.1:$PORT  login demo  password demo123 (settings in $XDG_CONFIG_HOME)"
mono src/bin/Debug/net48/Sellalor.exe "$@"
