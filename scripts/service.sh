#!/bin/bash
# The background service (009 RalmeVik), run as Mono runs services (mono-service) from a copy of its
# build in .run/service/bin, which is also its installation folder (DataExport/ there gets the sample
# export files of db/files/DataExport). Its cycle runs every ${CENSUS_SERVICE_INTERVAL:-60} seconds
# (IntervalSeconds of the copy's RalmeVik.exe.config); its log is the event log in .run/service/eventlog.
#   scripts/service.sh start   build it, start MariaDB (setting up the sample installation when it is
#                              not there), the directory and the stand-ins of the import sources,
#                              Google and Microsoft (token endpoints), then it
#   scripts/service.sh stop    stop it
#   scripts/service.sh log     print its log, oldest entry first
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
RUN="$ROOT/.run/service"

start() {
    stop
    dotnet build "$ROOT/RalmeVik/RalmeVik.csproj" -c Release -nologo -v q
    for standIn in GoogleServer MicrosoftServer SourcesServer; do
        dotnet build "$ROOT/stubs/$standIn/$standIn.csproj" -c Release -nologo -v q
    done
    bash "$ROOT/scripts/db.sh" start
    mariadb --protocol=socket -S "$ROOT/.run/mariadb.sock" -uroot -e "USE CensusLic" 2>/dev/null || bash "$ROOT/scripts/db.sh" setup
    bash "$ROOT/scripts/ldap.sh" start
    bash "$ROOT/scripts/google.sh" start
    bash "$ROOT/scripts/microsoft.sh" start
    bash "$ROOT/scripts/sources.sh" start
    rm -rf "$RUN" && mkdir -p "$RUN/eventlog"
    cp -r "$ROOT/RalmeVik/bin/Release" "$RUN/bin"
    cp -r "$ROOT/db/files/DataExport" "$RUN/bin/"
    sed -i "s|key=\"IntervalSeconds\" value=\"[0-9]*\"|key=\"IntervalSeconds\" value=\"${CENSUS_SERVICE_INTERVAL:-60}\"|" "$RUN/bin/RalmeVik.exe.config"
    # XDG_CONFIG_HOME: the Mono configuration that trusts the Microsoft stand-in's certificate (its token endpoint).
    MONO_EVENTLOG_TYPE="local:$RUN/eventlog" MONO_REGISTRY_PATH="$RUN/registry" XDG_CONFIG_HOME="$ROOT/.run/mono-config" \
        mono-service -l:"$RUN/service.lock" -d:"$RUN/bin" -n:RalmeVikService "$RUN/bin/RalmeVik.exe"
    echo "RalmeVikService: a cycle every ${CENSUS_SERVICE_INTERVAL:-60} s; log: bash scripts/service.sh log"
}

stop() {
    if [ -f "$RUN/service.lock" ]; then
        local pid
        pid="$(cat "$RUN/service.lock")"
        kill "$pid" 2>/dev/null || true
        for _ in $(seq 1 30); do
            kill -0 "$pid" 2>/dev/null || break
            sleep 1
        done
        # A process that has not ended by then is ended, as the service manager ends a service.
        kill -9 "$pid" 2>/dev/null || true
        rm -f "$RUN/service.lock"
    fi
}

log() {
    [ -d "$RUN/eventlog/Application" ] || return 0
    for entry in $(ls "$RUN/eventlog/Application" | grep '\.log$' | sort -n); do
        # An entry's time is its fifth line, its message from the seventh on.
        sed -n -e '5s/TimeGenerated: \(....\)\(..\)\(..\)\(..\)\(..\)\(..\).*/\1-\2-\3 \4:\5:\6/p' -e '7,$p' "$RUN/eventlog/Application/$entry" | paste -sd ' '
    done
}

"${1:-start}"
