#!/usr/bin/env bash
# Starts and stops the SQL Server stand-in (stubs/SqlServer) with a throw-away PostgreSQL cluster behind it.
#   sqlserver.sh start        starts both and prints the server address to use (127.0.0.1,PORT)
#   sqlserver.sh stop         stops both
#   sqlserver.sh run CMD...   starts both, runs CMD, stops both and exits with CMD's status
# Login for the tests and the example: user backend, password backend (the role may create databases).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state=/tmp/backend-sqlserver
port=${SQLSERVER_PORT:-14330}
pgport=${SQLSERVER_PG_PORT:-54330}
pgbin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)

as_postgres() {
    if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi
}

stop() {
    [ -f "$state/standin.pid" ] && kill "$(cat "$state/standin.pid")" 2>/dev/null || true
    [ -f "$state/pg/postmaster.pid" ] && as_postgres "$pgbin/pg_ctl" -D "$state/pg" -m fast -w stop >/dev/null || true
    rm -rf "$state"
}

start() {
    stop
    mkdir -p "$state"
    [ "$(id -u)" = 0 ] && chown postgres "$state"
    echo postgres > "$state/pwfile"
    as_postgres "$pgbin/initdb" -D "$state/pg" -U postgres -A scram-sha-256 --pwfile="$state/pwfile" >"$state/initdb.log"
    as_postgres "$pgbin/pg_ctl" -D "$state/pg" -l "$state/pg.log" -w \
        -o "-p $pgport -k $state -c listen_addresses=127.0.0.1" start >/dev/null
    PGPASSWORD=postgres "$pgbin/psql" -q -h 127.0.0.1 -p "$pgport" -U postgres -d postgres \
        -c "create role backend login createdb password 'backend'"
    dotnet build -c Release -o "$state/bin" "$here/SqlServer" >"$state/build.log" || { cat "$state/build.log"; exit 1; }
    nohup dotnet "$state/bin/SqlServer.dll" "$port" "Host=127.0.0.1;Port=$pgport" >"$state/standin.log" 2>&1 &
    echo $! > "$state/standin.pid"
    for _ in $(seq 100); do
        (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && { echo "127.0.0.1,$port"; return; }
        sleep 0.2
    done
    echo "the stand-in did not start: $state/standin.log" >&2
    exit 1
}

case "${1:-}" in
    start) start ;;
    stop) stop ;;
    run)
        shift
        start
        status=0
        BACKEND_SQL_SERVER="127.0.0.1,$port" "$@" || status=$?
        stop
        exit $status ;;
    *) echo "usage: $0 start|stop|run CMD..." >&2; exit 2 ;;
esac
