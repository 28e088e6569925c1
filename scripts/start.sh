#!/usr/bin/env bash
# Compila e inicia o substituto do serviço DorleRel (com o servidor de atualização) e depois o cliente.
set -euo pipefail
cd "$(dirname "$0")/.."
ROOT=$PWD

dotnet build -v q -nologo stubs/DorleRel.Service
mcs -nologo -out:stubs/update/DorleRel-Setup.exe stubs/update/Setup.cs
dotnet build -v q -nologo src/DorleRel.Desktop.csproj

BIN=$ROOT/src/bin/Debug/net48
touch "$BIN/.env"
grep -q '^PORT=' "$BIN/.env" || echo 'PORT=8080' >> "$BIN/.env"
sed -i '/^UPDATE_URL=/d' "$BIN/.env"
echo 'UPDATE_URL=http://localhost:8765/manifest.json' >> "$BIN/.env"
PORT=$(sed -n 's/^PORT=//p' "$BIN/.env" | tail -1)

(PG=$(ls /etc/postgresql 2>/dev/null | sort -V | tail -1) && [ -n "$PG" ] && pg_ctlcluster "$PG" main start 2>/dev/null) || true
(cd stubs/update && exec python3 -m http.server 8765 --bind 127.0.0.1 >/dev/null 2>&1) &
UPDATES=$!
dotnet stubs/DorleRel.Service/bin/Debug/net10.0/DorleRel.Service.dll --env "$BIN/.env" --data "${DORLEREL_DATA:-$HOME/.dorlerel-stub}" &
SERVICE=$!
trap 'kill $SERVICE $UPDATES 2>/dev/null || true' EXIT
for _ in $(seq 60); do curl -sf "http://localhost:$PORT/api/health" >/dev/null && break; sleep 1; done

cd "$BIN"
if [ -n "${DISPLAY:-}" ]; then mono DorleRel.Desktop.exe "$@"; else xvfb-run -a -s "-screen 0 1280x900x24" mono DorleRel.Desktop.exe "$@"; fi
