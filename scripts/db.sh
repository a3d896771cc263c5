#!/bin/bash
# The MariaDB that stands in for SQL Server, run from a data folder inside the checkout
# (.run/mariadb) on 127.0.0.1:${CENSUS_DB_PORT:-3306}, case-insensitive names, sql_mode MSSQL.
#   scripts/db.sh start   initialise the data folder if needed and start the server
#   scripts/db.sh setup   start, then (re)create the installation's databases from db/
#   scripts/db.sh stop    stop the server
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
DATA="$ROOT/.run/mariadb"
PORT="${CENSUS_DB_PORT:-3306}"
SOCK="$ROOT/.run/mariadb.sock"
client() { mariadb --protocol=socket -S "$SOCK" -uroot "$@"; }

start() {
    mkdir -p "$ROOT/.run"
    if [ ! -d "$DATA/mysql" ]; then
        mariadb-install-db --datadir="$DATA" --user="$(id -un)" --auth-root-authentication-method=normal \
            --lower-case-table-names=1 >"$ROOT/.run/mariadb-install.log" 2>&1
    fi
    if ! mariadb-admin --protocol=socket -S "$SOCK" -uroot ping >/dev/null 2>&1; then
        mariadbd --no-defaults --datadir="$DATA" --user="$(id -un)" --bind-address=127.0.0.1 --port="$PORT" \
            --socket="$SOCK" --pid-file="$ROOT/.run/mariadb.pid" --lower-case-table-names=1 \
            --sql-mode=MSSQL,NO_BACKSLASH_ESCAPES --character-set-server=utf8mb4 \
            --log-error="$ROOT/.run/mariadb.log" 2>/dev/null &
        for _ in $(seq 1 60); do
            mariadb-admin --protocol=socket -S "$SOCK" -uroot ping >/dev/null 2>&1 && return 0
            sleep 1
        done
        echo "MariaDB did not start; see .run/mariadb.log" >&2
        exit 1
    fi
}

setup() {
    start
    for db in $(grep -oP '^CREATE DATABASE \K\w+' "$ROOT/db/schema.sql"); do
        client -e "DROP DATABASE IF EXISTS $db"
    done
    client < "$ROOT/db/schema.sql"
    # The installation's own logon, which the data stores use.
    # Anonymous users would take the place of census@% for connections from this machine.
    client -e "DELETE FROM mysql.global_priv WHERE User=''; FLUSH PRIVILEGES;
               CREATE OR REPLACE USER 'census'@'%' IDENTIFIED BY 'census';
               GRANT ALL PRIVILEGES ON *.* TO 'census'@'%' WITH GRANT OPTION;"
}

stop() {
    if [ -f "$ROOT/.run/mariadb.pid" ]; then
        mariadb-admin --protocol=socket -S "$SOCK" -uroot shutdown >/dev/null 2>&1 || true
        rm -f "$ROOT/.run/mariadb.pid"
    fi
}

"${1:-setup}"
