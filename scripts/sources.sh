#!/bin/bash
# The stand-in for JAMF Pro, OneRoster and PowerSchool with their token endpoints (stubs/SourcesServer,
# built beforehand), run under mono on 127.0.0.1:${CENSUS_SOURCES_PORT:-8094} with the sample data of
# db/sources.json held in memory; its pid and log are in .run/sources.
#   scripts/sources.sh start   start the server if it is not answering
#   scripts/sources.sh setup   stop, then start with fresh sample data
#   scripts/sources.sh stop    stop the server
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
RUN="$ROOT/.run/sources"
PORT="${CENSUS_SOURCES_PORT:-8094}"
URL="http://127.0.0.1:$PORT/"
EXE="stubs/SourcesServer/bin/Release/SourcesServer.exe"

up() { curl -s -o /dev/null "$URL"; }

start() {
    up && return 0
    cd "$ROOT"
    if [ ! -f "$EXE" ]; then
        echo "$EXE is missing: build stubs/SourcesServer/SourcesServer.csproj first" >&2
        exit 1
    fi
    mkdir -p "$RUN"
    nohup mono "$EXE" "$PORT" db/sources.json </dev/null >"$RUN/sources.log" 2>&1 &
    echo $! >"$RUN/sources.pid"
    for _ in $(seq 1 30); do
        up && return 0
        kill -0 "$(cat "$RUN/sources.pid")" 2>/dev/null || break
        sleep 1
    done
    echo "the sources stand-in did not start on $URL; see .run/sources/sources.log" >&2
    exit 1
}

setup() {
    stop
    start
}

stop() {
    if [ -f "$RUN/sources.pid" ]; then
        local pid
        pid="$(cat "$RUN/sources.pid")"
        kill "$pid" 2>/dev/null || true
        for _ in $(seq 1 30); do
            kill -0 "$pid" 2>/dev/null || break
            sleep 1
        done
        rm -f "$RUN/sources.pid"
    fi
}

"${1:-setup}"
