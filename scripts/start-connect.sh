#!/bin/bash
# Starts the ServiceCensusCore web app (007, MVC 5 / Web API 2): builds it, starts MariaDB (setting
# up the sample installation when it is not there yet), then nginx and fastcgi-mono-server4 serving
# 007_ServiceCensusCore/ at http://127.0.0.1:${CENSUS_CONNECT_PORT:-8080}/connect/. Stop it with
# `bash scripts/web.sh stop connect` and `bash scripts/db.sh stop`.
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
PORT="${CENSUS_CONNECT_PORT:-8080}"
dotnet build "$ROOT/007_ServiceCensusCore/ServiceCensusCore.csproj" -c Release -nologo -v q
bash "$ROOT/scripts/db.sh" start
mariadb --protocol=socket -S "$ROOT/.run/mariadb.sock" -uroot -e "USE CensusLic" 2>/dev/null || bash "$ROOT/scripts/db.sh" setup
bash "$ROOT/scripts/web.sh" start connect "$ROOT/007_ServiceCensusCore" /connect "$PORT" >/dev/null
echo "ServiceCensusCore: http://127.0.0.1:$PORT/connect/"
