#!/bin/bash
# The stand-in for Microsoft Entra ID's token endpoint and Microsoft Graph (stubs/MicrosoftServer, built
# beforehand), run under mono on https://localhost:${CENSUS_MICROSOFT_PORT:-8093} with the sample data of
# db/microsoft.json held in memory; its pid, log and key are in .run/microsoft. Its self-signed
# certificate is trusted by mono programs run with XDG_CONFIG_HOME=.run/mono-config.
# It also serves the sign-in endpoints (OpenID Connect metadata, keys, authorize, code and refresh grants).
#   scripts/microsoft.sh start   start the server if it is not answering
#   scripts/microsoft.sh setup   stop, then start with fresh sample data
#   scripts/microsoft.sh stop    stop the server
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
RUN="$ROOT/.run/microsoft"
PORT="${CENSUS_MICROSOFT_PORT:-8093}"
URL="https://localhost:$PORT/"
EXE="stubs/MicrosoftServer/bin/Release/MicrosoftServer.exe"
export XDG_CONFIG_HOME="$ROOT/.run/mono-config"
CERTS="$XDG_CONFIG_HOME/.mono/httplistener"

up() { curl -s -o /dev/null --cacert "$RUN/cert.pem" "$URL"; }

# Whether mono can serve with the key: its private numbers must be as long as the key's size (no
# leading zero byte; 256 bytes for the exponent, 128 for the others), or the TLS handshake fails.
key_ok() {
    openssl rsa -in "$RUN/key.pem" -outform DER -traditional 2>/dev/null | openssl asn1parse -inform DER |
        awk '/INTEGER/ { match($0, / l= *[0-9]+/); l = substr($0, RSTART + 4) + 0; n++
                         if ((n == 4 && l < 256) || (n > 4 && l < 128)) bad = 1 } END { exit bad }'
}

# The certificate for localhost, made once: PEM for curl and cert-sync, DER and PVK for mono's HttpListener.
cert() {
    mkdir -p "$RUN" "$CERTS"
    while [ ! -f "$RUN/cert.pem" ] || ! key_ok; do
        openssl req -x509 -newkey rsa:2048 -nodes -keyout "$RUN/key.pem" -out "$RUN/cert.pem" -days 3650 \
            -subj "/CN=localhost" -addext "subjectAltName=DNS:localhost" 2>/dev/null
        rm -rf "$XDG_CONFIG_HOME/.mono/certs" "$XDG_CONFIG_HOME/.mono/new-certs" "$CERTS/$PORT.cer" "$CERTS/$PORT.pvk"
    done
    [ -d "$XDG_CONFIG_HOME/.mono/certs/Trust" ] || cert-sync --user "$RUN/cert.pem" >/dev/null
    [ -f "$CERTS/$PORT.cer" ] || openssl x509 -in "$RUN/cert.pem" -outform DER -out "$CERTS/$PORT.cer"
    [ -f "$CERTS/$PORT.pvk" ] || openssl rsa -in "$RUN/key.pem" -outform PVK -pvk-none -out "$CERTS/$PORT.pvk" 2>/dev/null
}

start() {
    cd "$ROOT"
    cert
    up && return 0
    if [ ! -f "$EXE" ]; then
        echo "$EXE is missing: build stubs/MicrosoftServer/MicrosoftServer.csproj first" >&2
        exit 1
    fi
    nohup mono "$EXE" "$PORT" db/microsoft.json </dev/null >"$RUN/microsoft.log" 2>&1 &
    echo $! >"$RUN/microsoft.pid"
    for _ in $(seq 1 30); do
        up && return 0
        kill -0 "$(cat "$RUN/microsoft.pid")" 2>/dev/null || break
        sleep 1
    done
    echo "the Microsoft stand-in did not start on $URL; see .run/microsoft/microsoft.log" >&2
    exit 1
}

setup() {
    stop
    start
}

stop() {
    if [ -f "$RUN/microsoft.pid" ]; then
        local pid
        pid="$(cat "$RUN/microsoft.pid")"
        kill "$pid" 2>/dev/null || true
        for _ in $(seq 1 30); do
            kill -0 "$pid" 2>/dev/null || break
            sleep 1
        done
        rm -f "$RUN/microsoft.pid"
    fi
}

"${1:-setup}"
