#!/bin/bash
# Starts the dashboard web app (003 DashEndpoint): builds it, starts MariaDB (setting up the
# sample installation when it is not there yet), then nginx and fastcgi-mono-server4 serving
# DashEndpoint/ at http://127.0.0.1:${CENSUS_DASHBOARD_PORT:-8081}/. Stop it with
# `bash scripts/web.sh stop dashboard` and `bash scripts/db.sh stop`.
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
PORT="${CENSUS_DASHBOARD_PORT:-8081}"
dotnet build "$ROOT/DashEndpoint/DashEndpoint.csproj" -c Release -nologo -v q
bash "$ROOT/scripts/db.sh" start
mariadb --protocol=socket -S "$ROOT/.run/mariadb.sock" -uroot -e "USE CensusLic" 2>/dev/null || bash "$ROOT/scripts/db.sh" setup
bash "$ROOT/scripts/web.sh" start dashboard "$ROOT/DashEndpoint" / "$PORT" >/dev/null
echo "Dashboard: http://127.0.0.1:$PORT/DashBoard.aspx (as ann; HTTP Basic credentials sign on as another user)"
