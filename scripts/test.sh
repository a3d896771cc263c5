#!/bin/bash
# Builds the solution and runs every test under mono with the xunit console runner.
# Ends with the line "N passed, N failed"; exits non-zero when a test or the build fails.
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
cd "$ROOT"
# MqEventLog writes to the event log; under Mono entries land in this folder.
export MONO_EVENTLOG_TYPE="local:$ROOT/.run/eventlog"
export MONO_IOMAP=all
# Each run starts with an empty log, so it holds this run's entries.
rm -rf "$ROOT/.run/eventlog"
mkdir -p "$ROOT/.run/eventlog"

dotnet build Census.sln -c Release -nologo -v q
# The tests run against the sample installation on the local MariaDB, and the web apps' tests
# over HTTP against the apps served as the start scripts serve them: the dashboard with the
# Census preferences on port 8081, a copy set to the XML preferences on port 8082, and
# ServiceCensusCore at /connect on port 8080; the imports against their stand-ins: JAMF, OneRoster
# and PowerSchool at the rules' service URLs, Google and Microsoft where CENSUS_GOOGLE_URL,
# AZURE_AUTHORITY_HOST and CENSUS_GRAPH_URL point the libraries (the Mono configuration in
# .run/mono-config trusts the Microsoft one's certificate).
bash "$ROOT/scripts/db.sh" setup
bash "$ROOT/scripts/ldap.sh" setup
bash "$ROOT/scripts/google.sh" setup
bash "$ROOT/scripts/microsoft.sh" setup
bash "$ROOT/scripts/sources.sh" setup
CENSUS_DASHBOARD_PORT=8081 bash "$ROOT/scripts/start-dashboard.sh" >/dev/null
rm -rf "$ROOT/.run/dashboard-xml" && cp -r "$ROOT/DashEndpoint" "$ROOT/.run/dashboard-xml"
sed -i 's|<value>Census</value>|<value>XML</value>|' "$ROOT/.run/dashboard-xml/Web.config"
bash "$ROOT/scripts/web.sh" start dashboard-xml "$ROOT/.run/dashboard-xml" / 8082 >/dev/null
CENSUS_CONNECT_PORT=8080 bash "$ROOT/scripts/start-connect.sh" >/dev/null
trap 'for app in dashboard dashboard-xml connect; do bash "$ROOT/scripts/web.sh" stop $app >/dev/null; done; bash "$ROOT/scripts/service.sh" stop; bash "$ROOT/scripts/ldap.sh" stop; bash "$ROOT/scripts/google.sh" stop; bash "$ROOT/scripts/microsoft.sh" stop; bash "$ROOT/scripts/sources.sh" stop' EXIT

PACKAGES="$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')"
RUNNER="$PACKAGES/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
set +e
# The tests' own registry (Mono keeps it in files), where they set the installation folder.
rm -rf "$ROOT/.run/registry"
MICROSOFT="https://localhost:${CENSUS_MICROSOFT_PORT:-8093}/"
XDG_CONFIG_HOME="$ROOT/.run/mono-config" AZURE_AUTHORITY_HOST="$MICROSOFT" CENSUS_GRAPH_URL="${MICROSOFT}v1.0" \
CENSUS_GOOGLE_URL="http://127.0.0.1:${CENSUS_GOOGLE_PORT:-8092}/" MONO_REGISTRY_PATH="$ROOT/.run/registry" mono "$RUNNER" tests/bin/Release/Census.Tests.dll -noappdomain -noshadow | tee .run/tests.log
status=${PIPESTATUS[0]}
set -e
totals="$(grep -E 'Total: [0-9]+' .run/tests.log | tail -1)"
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$totals")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$totals")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$totals")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$totals")
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
exit "$status"
