#!/bin/bash
# Starts the ServiceCensusCore web app (007, MVC 5 / Web API 2): builds it, starts MariaDB (setting
# up the sample installation when it is not there yet) and the Google and Microsoft stand-ins, then
# nginx and fastcgi-mono-server4 serving ServiceCensusCore/ at
# http://127.0.0.1:${CENSUS_CONNECT_PORT:-8080}/connect/. Stop it with `bash scripts/web.sh stop connect`,
# `bash scripts/google.sh stop`, `bash scripts/microsoft.sh stop` and `bash scripts/db.sh stop`.
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
PORT="${CENSUS_CONNECT_PORT:-8080}"
dotnet build "$ROOT/ServiceCensusCore/ServiceCensusCore.csproj" -c Release -nologo -v q
dotnet build "$ROOT/stubs/GoogleServer/GoogleServer.csproj" -c Release -nologo -v q
dotnet build "$ROOT/stubs/MicrosoftServer/MicrosoftServer.csproj" -c Release -nologo -v q
bash "$ROOT/scripts/db.sh" start
mariadb --protocol=socket -S "$ROOT/.run/mariadb.sock" -uroot -e "USE CensusLic" 2>/dev/null || bash "$ROOT/scripts/db.sh" setup
# The app reaches Google and Microsoft (sign-in, Graph, Workspace) at the stand-ins of
# scripts/google.sh and microsoft.sh (started when they are not running), whose certificate the
# Mono configuration in .run/mono-config trusts.
bash "$ROOT/scripts/google.sh" start
bash "$ROOT/scripts/microsoft.sh" start
export CENSUS_GOOGLE_URL="${CENSUS_GOOGLE_URL:-http://127.0.0.1:${CENSUS_GOOGLE_PORT:-8092}/}"
export AZURE_AUTHORITY_HOST="${AZURE_AUTHORITY_HOST:-https://localhost:${CENSUS_MICROSOFT_PORT:-8093}/}"
export CENSUS_GRAPH_URL="${CENSUS_GRAPH_URL:-${AZURE_AUTHORITY_HOST}v1.0}" XDG_CONFIG_HOME="${XDG_CONFIG_HOME:-$ROOT/.run/mono-config}"
# The app listens on 127.0.0.1 alone, over http: its token endpoint may answer there.
export CENSUS_TOKEN_OVER_HTTP="${CENSUS_TOKEN_OVER_HTTP:-1}"
bash "$ROOT/scripts/web.sh" start connect "$ROOT/ServiceCensusCore" /connect "$PORT" >/dev/null
echo "ServiceCensusCore: http://127.0.0.1:$PORT/connect/"
