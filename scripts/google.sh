#!/bin/bash
# The stand-in for Google's Admin SDK Directory API, OAuth (consent, token, certs) and Drive files (stubs/GoogleServer, built
# beforehand), run under mono on 127.0.0.1:${CENSUS_GOOGLE_PORT:-8092} with the sample data of
# db/google.json held in memory; its pid and log are in .run/google.
#   scripts/google.sh start   start the server if it is not answering
#   scripts/google.sh setup   stop, then start with fresh sample data
#   scripts/google.sh stop    stop the server
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
RUN="$ROOT/.run/google"
PORT="${CENSUS_GOOGLE_PORT:-8092}"
URL="http://127.0.0.1:$PORT/"
EXE="stubs/GoogleServer/bin/Release/GoogleServer.exe"

up() { curl -s -o /dev/null "$URL"; }

start() {
    up && return 0
    cd "$ROOT"
    if [ ! -f "$EXE" ]; then
        echo "$EXE is missing: build stubs/GoogleServer/GoogleServer.csproj first" >&2
        exit 1
    fi
    mkdir -p "$RUN"
    nohup mono "$EXE" "$PORT" db/google.json </dev/null >"$RUN/google.log" 2>&1 &
    echo $! >"$RUN/google.pid"
    for _ in $(seq 1 30); do
        up && return 0
        kill -0 "$(cat "$RUN/google.pid")" 2>/dev/null || break
        sleep 1
    done
    echo "the Google stand-in did not start on $URL; see .run/google/google.log" >&2
    exit 1
}

setup() {
    stop
    start
}

stop() {
    if [ -f "$RUN/google.pid" ]; then
        local pid
        pid="$(cat "$RUN/google.pid")"
        kill "$pid" 2>/dev/null || true
        for _ in $(seq 1 30); do
            kill -0 "$pid" 2>/dev/null || break
            sleep 1
        done
        rm -f "$RUN/google.pid"
    fi
}

"${1:-setup}"
