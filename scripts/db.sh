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

# The databases of the sample installation's projects, each made from db/project.sql.
PROJECT_DBS="CensusChanges CensusHelpDesk CensusActions CensusDashboard CensusConfig CensusUsers CensusAssets CensusCharges CensusInstallations CensusMessages CensusResources"

setup() {
    start
    for db in $(grep -oP '^CREATE DATABASE \K\w+' "$ROOT/db/schema.sql") $PROJECT_DBS; do
        client -e "DROP DATABASE IF EXISTS $db"
    done
    client < "$ROOT/db/schema.sql"
    for db in $PROJECT_DBS; do
        client -e "CREATE DATABASE $db"
        client "$db" < "$ROOT/db/project.sql"
    done
    sed -e "s/@SERVER@/127.0.0.1,$PORT/g" -e "s|@ROOT@|$ROOT|g" -e "s/@LDAP_PORT@/${CENSUS_LDAP_PORT:-3890}/g" -e "s/@SOURCES_PORT@/${CENSUS_SOURCES_PORT:-8094}/g" -e "s/@GOOGLE_PORT@/${CENSUS_GOOGLE_PORT:-8092}/g" -e "s/@MICROSOFT_PORT@/${CENSUS_MICROSOFT_PORT:-8093}/g" "$ROOT/db/seed.sql" | client
    # The installation's own logon, which the data stores use.
    # Anonymous users would take the place of census@% for connections from this machine.
    client -e "DELETE FROM mysql.global_priv WHERE User=''; FLUSH PRIVILEGES;
               CREATE OR REPLACE USER 'census'@'%' IDENTIFIED BY 'census';
               GRANT ALL PRIVILEGES ON *.* TO 'census'@'%' WITH GRANT OPTION;"
    # The files the programs find the installation by (MqCenCore.VNLogonInfoFile): the service
    # logon-info file names the service's user and the session-info file, which names the
    # licence database. The trusted-session code is made anew on each setup.
    local conf=/usr/share/PelsaVik/Census
    mkdir -p "$conf"
    cat > "$conf/CenSession.txt" <<EOT
Server=127.0.0.1,$PORT
Database=CensusLic
User=census
Password=ejlDNw7CVN0+JpYgR9ri2alJrAd2kuvtI6gaUJNEC44=
AuthenticationCode=$(od -An -N16 -tx1 /dev/urandom | tr -d ' \n')
PublicURL=${CENSUS_PUBLIC_URL:-http://127.0.0.1:8080/connect/}
EOT
    printf 'User=admin\nCenSessionFile=%s\n' "$conf/CenSession.txt" > "$conf/ServiceLogonInfo.txt"
}

stop() {
    if [ -f "$ROOT/.run/mariadb.pid" ]; then
        mariadb-admin --protocol=socket -S "$SOCK" -uroot shutdown >/dev/null 2>&1 || true
        rm -f "$ROOT/.run/mariadb.pid"
    fi
}

"${1:-setup}"
