#!/bin/bash
# The slapd that stands in for Active Directory, run as the current user from a folder inside the
# checkout (.run/slapd: its cn=config in slapd.d, its database in data) on
# 127.0.0.1:${CENSUS_LDAP_PORT:-3890}, with the password-policy overlay locking an account after
# 3 failed binds. The configuration and the sample directory are db/ldap/slapd.ldif and census.ldif.
#   scripts/ldap.sh start   initialise the folder if needed and start the server
#   scripts/ldap.sh setup   stop, then recreate the folder and the sample directory, and start
#   scripts/ldap.sh stop    stop the server
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
RUN="$ROOT/.run/slapd"
PORT="${CENSUS_LDAP_PORT:-3890}"
URL="ldap://127.0.0.1:$PORT/"

init() {
    rm -rf "$RUN"
    mkdir -p "$RUN/slapd.d" "$RUN/data"
    # The sample passwords are written in clear in census.ldif; the directory keeps them hashed.
    if ! sed "s|@RUN@|$RUN|g" "$ROOT/db/ldap/slapd.ldif" | slapadd -n0 -F "$RUN/slapd.d" >"$RUN/setup.log" 2>&1 ||
       ! while IFS= read -r line; do
             case "$line" in
                 userPassword:*) echo "userPassword: $(slappasswd -s "${line#userPassword: }")" ;;
                 *) echo "$line" ;;
             esac
         done < "$ROOT/db/ldap/census.ldif" | slapadd -n1 -F "$RUN/slapd.d" >>"$RUN/setup.log" 2>&1; then
        echo "slapd's folder could not be made; see .run/slapd/setup.log" >&2
        exit 1
    fi
}

start() {
    [ -d "$RUN/data" ] || init
    if ! ldapsearch -x -H "$URL" -b "" -s base >/dev/null 2>&1; then
        slapd -F "$RUN/slapd.d" -h "$URL"
        for _ in $(seq 1 30); do
            ldapsearch -x -H "$URL" -b "" -s base >/dev/null 2>&1 && return 0
            sleep 1
        done
        echo "slapd did not start on $URL" >&2
        exit 1
    fi
}

setup() {
    stop
    init
    start
}

stop() {
    if [ -f "$RUN/slapd.pid" ]; then
        local pid
        pid="$(cat "$RUN/slapd.pid")"
        kill "$pid" 2>/dev/null || true
        for _ in $(seq 1 30); do
            kill -0 "$pid" 2>/dev/null || break
            sleep 1
        done
        rm -f "$RUN/slapd.pid"
    fi
}

"${1:-setup}"
