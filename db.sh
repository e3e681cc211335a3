#!/usr/bin/env bash
# Starts a private MariaDB on 127.0.0.1 (data in .db/) when none runs, and creates the database
# valrelio anew with the schema files and any data files given as arguments.
set -euo pipefail
cd "$(dirname "$0")"
PORT=3407
DATA="$PWD/.db"
SOCKET="$DATA/mysqld.sock"
if ! mariadb-admin --no-defaults --socket="$SOCKET" -uroot ping >/dev/null 2>&1; then
    if [ ! -d "$DATA/mysql" ]; then
        mkdir -p "$DATA"
        mariadb-install-db --no-defaults --datadir="$DATA" --user=root >/dev/null
    fi
    nohup mariadbd --no-defaults --datadir="$DATA" --socket="$SOCKET" --port=$PORT --bind-address=127.0.0.1 \
        --user=root --pid-file="$DATA/mysqld.pid" >"$DATA/server.log" 2>&1 &
    for _ in $(seq 60); do
        mariadb-admin --no-defaults --socket="$SOCKET" -uroot ping >/dev/null 2>&1 && break
        sleep 1
    done
fi
{
    echo "DROP DATABASE IF EXISTS valrelio; CREATE DATABASE valrelio CHARACTER SET utf8mb4;"
    echo "CREATE USER IF NOT EXISTS 'valrelio'@'127.0.0.1' IDENTIFIED BY 'valrelio';"
    echo "GRANT ALL ON valrelio.* TO 'valrelio'@'127.0.0.1';"
    echo "USE valrelio;"
    cat src/AuthTables.sql stubs/OrgTables.sql "$@"
} | mariadb --no-defaults --socket="$SOCKET" -uroot
