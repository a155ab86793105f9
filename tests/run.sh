#!/usr/bin/env bash
# Builds justQuery and runs its tests against real PostgreSQL and MariaDB servers on this machine:
# installs them from Debian's packages where missing, starts a server of each of its own, in a new
# folder and on free ports, with the login that the tests use, runs dotnet test, then stops both.
# Server, port, user and password may be set with JQ_PGSQL_SERVER, JQ_PGSQL_PORT, JQ_MYSQL_SERVER,
# JQ_MYSQL_PORT, JQ_DB_USER and JQ_DB_PASSWORD; a server named so is used as it is.
set -euo pipefail
cd "$(dirname "$0")/.."

export JQ_DB_USER="${JQ_DB_USER:-justquery}"
export JQ_DB_PASSWORD="${JQ_DB_PASSWORD:-justquery}"

if ! compgen -G "/usr/lib/postgresql/*/bin/initdb" >/dev/null || ! command -v mariadbd >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql mariadb-server >/dev/null
fi

wait_for() {
    for _ in $(seq 60); do "$@" >/dev/null 2>&1 && return; sleep 1; done
    echo "not ready: $*" >&2
    return 1
}
free_port() { python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }

# servers of this run alone: another server on this machine, running or stale, does not stand in the way
work=$(mktemp -d /tmp/jq-servers.XXXXXX)
chmod 755 "$work"
stop_servers() {
    [ -f "$work/pg/data/postmaster.pid" ] && runuser -u postgres -- "$pg_bin/pg_ctl" -D "$work/pg/data" -m fast stop >/dev/null 2>&1
    [ -S "$work/my/socket" ] && mariadb-admin --no-defaults -S "$work/my/socket" shutdown >/dev/null 2>&1
    rm -rf "$work"
}
trap stop_servers EXIT

# PostgreSQL, on localhost
if [ -z "${JQ_PGSQL_SERVER:-}" ]; then
    export JQ_PGSQL_SERVER=localhost JQ_PGSQL_PORT
    JQ_PGSQL_PORT=$(free_port)
    pg_bin=/usr/lib/postgresql/$(ls /usr/lib/postgresql | sort -V | tail -n 1)/bin
    install -d -o postgres "$work/pg"
    echo "$JQ_DB_PASSWORD" > "$work/pg/password"
    runuser -u postgres -- "$pg_bin/initdb" -D "$work/pg/data" -U "$JQ_DB_USER" --pwfile="$work/pg/password" \
        --auth-local=trust --auth-host=scram-sha-256 >/dev/null
    runuser -u postgres -- "$pg_bin/pg_ctl" -D "$work/pg/data" -l "$work/pg/log" -w \
        -o "-p $JQ_PGSQL_PORT -k $work/pg -c listen_addresses=localhost" start >/dev/null
    # a connection that names no database opens the one named as the login
    runuser -u postgres -- "$pg_bin/createdb" -h "$work/pg" -p "$JQ_PGSQL_PORT" -U "$JQ_DB_USER" "$JQ_DB_USER"
fi

# MariaDB, on localhost
if [ -z "${JQ_MYSQL_SERVER:-}" ]; then
    export JQ_MYSQL_SERVER=localhost JQ_MYSQL_PORT
    JQ_MYSQL_PORT=$(free_port)
    install -d -o mysql "$work/my"
    mariadb-install-db --no-defaults --user=mysql --datadir="$work/my/data" --skip-test-db >/dev/null
    mariadbd --no-defaults --user=mysql --datadir="$work/my/data" --socket="$work/my/socket" --port="$JQ_MYSQL_PORT" \
        --bind-address=127.0.0.1 --pid-file="$work/my/mariadb.pid" --log-error="$work/my/log" &
    wait_for mariadb-admin --no-defaults -S "$work/my/socket" ping
    mariadb --no-defaults -S "$work/my/socket" -e "CREATE USER '$JQ_DB_USER'@'localhost' IDENTIFIED BY '$JQ_DB_PASSWORD';
        CREATE USER '$JQ_DB_USER'@'%' IDENTIFIED BY '$JQ_DB_PASSWORD';
        GRANT ALL PRIVILEGES ON *.* TO '$JQ_DB_USER'@'localhost';
        GRANT ALL PRIVILEGES ON *.* TO '$JQ_DB_USER'@'%';"
fi

dotnet test tests/JustQuery.Tests.csproj --nologo -v q
