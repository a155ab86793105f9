#!/usr/bin/env bash
# Builds justQuery and runs its tests against real PostgreSQL and MariaDB servers on this machine:
# installs them from Debian's packages where missing, starts them, sets up the login that the
# tests use, then runs dotnet test. Server, user and password may be set with JQ_PGSQL_SERVER,
# JQ_MYSQL_SERVER, JQ_DB_USER and JQ_DB_PASSWORD.
set -euo pipefail
cd "$(dirname "$0")/.."

export JQ_DB_USER="${JQ_DB_USER:-justquery}"
export JQ_DB_PASSWORD="${JQ_DB_PASSWORD:-justquery}"

if ! command -v pg_ctlcluster >/dev/null || ! command -v mariadbd >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql mariadb-server >/dev/null
fi

wait_for() {
    for _ in $(seq 60); do "$@" >/dev/null 2>&1 && return; sleep 1; done
    echo "not ready: $*" >&2
    return 1
}

# PostgreSQL: the packaged cluster, on localhost:5432
pg_version=$(ls /usr/lib/postgresql | sort -V | tail -n 1)
pg_lsclusters -h | grep -q "^$pg_version main" || pg_createcluster "$pg_version" main >/dev/null
pg_ctlcluster "$pg_version" main start >/dev/null 2>&1 || true
wait_for pg_isready -h localhost
pg() { (cd /tmp && runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 "$@"); }
pg -c "CREATE ROLE $JQ_DB_USER" 2>/dev/null || true
pg -c "ALTER ROLE $JQ_DB_USER LOGIN CREATEDB PASSWORD '$JQ_DB_PASSWORD'"
# a connection that names no database opens the one named as the login
pg -c "CREATE DATABASE $JQ_DB_USER OWNER $JQ_DB_USER" 2>/dev/null || true

# MariaDB, on localhost:3306
service mariadb start >/dev/null 2>&1 || true
wait_for mariadb-admin ping
mariadb -e "CREATE USER IF NOT EXISTS '$JQ_DB_USER'@'localhost' IDENTIFIED BY '$JQ_DB_PASSWORD';
    CREATE USER IF NOT EXISTS '$JQ_DB_USER'@'%' IDENTIFIED BY '$JQ_DB_PASSWORD';
    GRANT ALL PRIVILEGES ON *.* TO '$JQ_DB_USER'@'localhost';
    GRANT ALL PRIVILEGES ON *.* TO '$JQ_DB_USER'@'%';"

dotnet test tests/JustQuery.Tests.csproj --nologo -v q
