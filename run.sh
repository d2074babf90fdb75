#!/usr/bin/env bash
# The PeachOnline data server: ./run.sh test | start | stop
#   test   installs what is missing, builds everything, starts the server, runs the tests, stops it
#   start  installs what is missing, builds and serves http://127.0.0.1:$HTTP_PORT/peachonline/peachonlineserver.aspx
#          (HTTP_PORT 8080 by default)
#   stop   stops the server
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
RUN=$ROOT/.run
export LANG=en_NZ.UTF-8
export WINPATH_ROOT=${WINPATH_ROOT:-$RUN/winroot}
export HTTP_PORT=${HTTP_PORT:-8080}
export PORTAL_DATA=${PORTAL_DATA:-$RUN/portal-users.txt}
FCGI_PORT=${FCGI_PORT:-9000}

install() {
    local need=""
    for p in mono-complete mono-fastcgi-server4 nginx-light sqlite3 gcc; do
        dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
    done
    if [ -n "$need" ]; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
    fi
    grep -q "partsportal.example" /etc/hosts || echo "127.0.0.1 partsportal.example licensing.example" >> /etc/hosts
}

build() {
    dotnet build "$ROOT/tests/QuasaNo.Tests.csproj" -nologo -v q
}

stop() {
    [ -f "$RUN/nginx.pid" ] && nginx -c "$RUN/nginx.conf" -s stop 2>/dev/null || true
    if [ -f "$RUN/fastcgi.pid" ]; then
        kill -- "-$(cat "$RUN/fastcgi.pid")" 2>/dev/null || true
        while kill -0 "$(cat "$RUN/fastcgi.pid")" 2>/dev/null; do sleep 0.2; done
        rm -f "$RUN/fastcgi.pid"
    fi
}

start() {
    stop
    mkdir -p "$RUN/logs" "$WINPATH_ROOT"
    cat > "$RUN/nginx.conf" <<CONF
pid $RUN/nginx.pid;
error_log $RUN/logs/error.log;
events {}
http {
    access_log off;
    client_body_temp_path $RUN/logs;
    fastcgi_temp_path $RUN/logs;
    server {
        listen 127.0.0.1:$HTTP_PORT;
        listen 127.0.0.1:80;
        root $ROOT/QuasaNo;
        rewrite (?i)^/peachonline/peachonlineserver\.aspx\$ /peachonline/PeachOnlineServer.aspx last;
        location / {
            fastcgi_pass 127.0.0.1:$FCGI_PORT;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
    server {
        listen 127.0.0.1:82;
        location / { return 403 "!Licence request refused"; }
    }
}
CONF
    LD_PRELOAD="$ROOT/QuasaNo/bin/libwinpath.so" setsid fastcgi-mono-server4 \
        "/applications=/peachonline:$ROOT/QuasaNo,/ipad:$ROOT/stubs/portal" /socket=tcp:127.0.0.1:$FCGI_PORT \
        > "$RUN/logs/fastcgi.log" 2>&1 < /dev/null &
    echo $! > "$RUN/fastcgi.pid"
    nginx -c "$RUN/nginx.conf"
    for i in $(seq 1 60); do
        curl -sf -o /dev/null "http://127.0.0.1:$HTTP_PORT/peachonline/peachonlineserver.aspx?f=ping" && return 0
        sleep 1
    done
    echo "the server did not answer" >&2
    return 1
}

case "${1:-}" in
    test)
        install; build; start
        trap stop EXIT
        LD_PRELOAD="$ROOT/QuasaNo/bin/libwinpath.so" dotnet test "$ROOT/tests/QuasaNo.Tests.csproj" --no-build
        ;;
    start) install; build; start; echo "serving http://127.0.0.1:$HTTP_PORT/peachonline/peachonlineserver.aspx (stop: ./run.sh stop)" ;;
    stop) stop ;;
    *) echo "usage: $0 test|start|stop" >&2; exit 2 ;;
esac
