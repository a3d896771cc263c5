#!/bin/bash
# Hosts an ASP.NET application of this repo under Mono: fastcgi-mono-server4 on a unix socket behind
# an nginx on 127.0.0.1:PORT. Config, pid files, logs, the app's event log and temp folders are in .run/web-NAME/.
#   scripts/web.sh start NAME APPDIR VPATH PORT   (re)start; serve the application whose root
#       folder (Web.config, markup, bin/) is APPDIR at http://127.0.0.1:PORT/VPATH, wait until
#       it answers and print its URL
#   scripts/web.sh stop NAME                      stop both processes
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
USAGE="usage: scripts/web.sh start NAME APPDIR VPATH PORT | stop NAME"

start() {
    [ $# -eq 4 ] || { echo "$USAGE" >&2; exit 2; }
    local name="$1" app vpath="$3" port="$4"
    app="$(cd "$2" && pwd)"
    vpath="/${vpath#/}"; vpath="${vpath%/}"          # "/" -> "", "connect/" -> "/connect"
    stop "$name"
    local run="$ROOT/.run/web-$name"
    # The app's own event log (Mono's file log slows down as its folder fills), new at each start.
    rm -rf "$run/eventlog" && mkdir -p "$run/tmp" "$run/eventlog"
    MONO_IOMAP=all MONO_EVENTLOG_TYPE="local:$run/eventlog" \
        setsid fastcgi-mono-server4 --applications="${vpath:-/}:$app" --socket=unix --filename="$run/fastcgi.sock" \
        </dev/null >"$run/fastcgi.log" 2>&1 &
    echo $! > "$run/fastcgi.pid"

    cat > "$run/nginx.conf" <<EOT
$([ "$(id -u)" != 0 ] || echo "user root;  # else the workers would run as nobody")
worker_processes 1;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events { worker_connections 64; }
http {
    access_log $run/nginx-access.log;
    client_body_temp_path $run/tmp/body;
    fastcgi_temp_path $run/tmp/fastcgi;
    proxy_temp_path $run/tmp/proxy;
    scgi_temp_path $run/tmp/scgi;
    uwsgi_temp_path $run/tmp/uwsgi;
    client_max_body_size 50m;
    server {
        listen 127.0.0.1:$port;
        root $app;
        location ${vpath:-/} {
            # Debian's fastcgi_params, except HTTP_HOST: theirs is \$host, without the port.
            fastcgi_param QUERY_STRING \$query_string;
            fastcgi_param REQUEST_METHOD \$request_method;
            fastcgi_param CONTENT_TYPE \$content_type;
            fastcgi_param CONTENT_LENGTH \$content_length;
            fastcgi_param SCRIPT_NAME \$fastcgi_script_name;
            fastcgi_param REQUEST_URI \$request_uri;
            fastcgi_param DOCUMENT_URI \$document_uri;
            fastcgi_param DOCUMENT_ROOT \$document_root;
            fastcgi_param SERVER_PROTOCOL \$server_protocol;
            fastcgi_param REQUEST_SCHEME \$scheme;
            fastcgi_param GATEWAY_INTERFACE CGI/1.1;
            fastcgi_param SERVER_SOFTWARE nginx;
            fastcgi_param REMOTE_ADDR \$remote_addr;
            fastcgi_param REMOTE_PORT \$remote_port;
            fastcgi_param SERVER_ADDR \$server_addr;
            fastcgi_param SERVER_PORT \$server_port;
            fastcgi_param SERVER_NAME \$server_name;
            # Mono needs these two; the physical path comes from --applications, not from SCRIPT_FILENAME.
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_read_timeout 300s;
            fastcgi_pass unix:$run/fastcgi.sock;
        }
    }
}
EOT
    nginx -p "$run/" -e "$run/nginx-error.log" -c "$run/nginx.conf" || { stop "$name"; exit 1; }

    # Any answer of the application itself will do (the first one compiles and can be slow).
    local url="http://127.0.0.1:$port$vpath/" code=000
    SECONDS=0
    while [ "$SECONDS" -lt 60 ]; do
        code="$(curl -s -o "$run/check.html" -w '%{http_code}' -m 30 "$url" || true)"
        case "$code" in
            [1-4]??) echo "$url"; return 0 ;;
            000|502|503|504) sleep 1 ;;
            *) break ;;
        esac
    done
    echo "The web app $name did not come up at $url (last HTTP status $code); logs in .run/web-$name:" >&2
    head -n 20 "$run/fastcgi.log" >&2            # its first error; each request repeats it
    tail -n 5 "$run/nginx-error.log" >&2
    sed 's/<[^>]*>//g' "$run/check.html" | grep . | tail -n 20 >&2 || true
    stop "$name"
    exit 1
}

stop() {
    local run="$ROOT/.run/web-${1:?$USAGE}" pid
    for f in nginx fastcgi; do
        [ -f "$run/$f.pid" ] || continue
        pid="$(cat "$run/$f.pid")"
        # Only if that pid is still ours (its command line names this folder).
        if grep -qF "$run/" "/proc/$pid/cmdline" 2>/dev/null && kill "$pid"; then
            for _ in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
            kill -9 "$pid" 2>/dev/null || true
        fi
        rm -f "$run/$f.pid"
    done
    rm -f "$run/fastcgi.sock"
}

case "${1:-}" in
    start|stop) "$@" ;;
    *) echo "$USAGE" >&2; exit 2 ;;
esac
