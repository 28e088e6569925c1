#!/usr/bin/env bash
# Instala o que falta (Debian + NuGet), sobe o PostgreSQL e o substituto do serviço, compila e roda todos os testes.
set -euo pipefail
cd "$(dirname "$0")/.."
ROOT=$PWD

missing=()
for pkg in mono-complete xvfb xauth postgresql git curl; do dpkg -s "$pkg" >/dev/null 2>&1 || missing+=("$pkg"); done
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

# PostgreSQL faz o papel dos bancos das lojas (Arius e VR)
PG=$(ls /etc/postgresql | sort -V | tail -1)
pg_ctlcluster "$PG" main start 2>/dev/null || true
until pg_isready -q -h localhost; do sleep 1; done
su postgres -c "psql -qc \"DO \\\$\\\$BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'dorlerel') THEN CREATE ROLE dorlerel LOGIN PASSWORD 'dorlerel'; END IF; END\\\$\\\$\""
su postgres -c "psql -qtAc \"SELECT 1 FROM pg_database WHERE datname = 'dorlerel'\"" | grep -q 1 || su postgres -c "createdb -O dorlerel dorlerel"
PGPASSWORD=dorlerel psql -q -h localhost -U dorlerel -d dorlerel -f tests/db/seed.sql 2>&1 | grep -v NOTICE || true

dotnet build -v q -nologo stubs/DorleRel.Service
mcs -nologo -out:stubs/update/DorleRel-Setup.exe stubs/update/Setup.cs
dotnet build -v q -nologo tests/DorleRel.Desktop.Tests

BIN=$ROOT/tests/DorleRel.Desktop.Tests/bin/Debug/net48
DATA=$(mktemp -d)
printf 'PORT=18080\nUPDATE_URL=http://localhost:9/manifest.json\n' > "$BIN/.env"
TNS_ADMIN=$ROOT/tests/tns dotnet stubs/DorleRel.Service/bin/Debug/net10.0/DorleRel.Service.dll --env "$BIN/.env" --data "$DATA" >"$DATA/service.log" 2>&1 &
SERVICE=$!
trap 'kill $SERVICE 2>/dev/null || true' EXIT
for _ in $(seq 60); do curl -sf http://localhost:18080/api/health >/dev/null && break; sleep 1; done

XUNIT=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
set +e
xvfb-run -a -s "-screen 0 1280x900x24" mono "$XUNIT" "$BIN/DorleRel.Desktop.Tests.dll" -noshadow -parallel none 2>&1 | tee "$DATA/tests.log"
status=${PIPESTATUS[0]}
set -e
awk '/Total:/ { gsub(",", ""); for (i = 1; i < NF; i++) { if ($i == "Total:") t = $(i+1); if ($i == "Failed:") f = $(i+1); if ($i == "Errors:") e = $(i+1) } }
     END { if (t != "") print "Tests: " (t - f) " passed, " (f + e) " failed" }' "$DATA/tests.log"
exit "$status"
