#!/usr/bin/env bash
# Starts a MariaDB server of the project's own (data under .db/, port 5556, the port the
# settings name), loads the schema and creates the user of the sample settings.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
data="$root/.db"
sock="$data/mysqld.sock"
if ! mysqladmin --socket="$sock" -uroot ping >/dev/null 2>&1; then
  if [ ! -d "$data/db/mysql" ]; then
    mkdir -p "$data"
    mysql_install_db --no-defaults --datadir="$data/db" --user=root --auth-root-authentication-method=socket >/dev/null
  fi
  mysqld --no-defaults --datadir="$data/db" --socket="$sock" --port=5556 --bind-address=127.0.0.1 \
    --user=root --pid-file="$data/mysqld.pid" --log-error="$data/mysqld.err" \
    --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci --sql-mode="" >"$data/mysqld.out" 2>&1 &
  for i in $(seq 1 60); do
    mysqladmin --socket="$sock" -uroot ping >/dev/null 2>&1 && break
    sleep 1
  done
fi
mysql --socket="$sock" -uroot < "$root/lorrotro/sql/schema.sql"
mysql --socket="$sock" -uroot -e "CREATE USER IF NOT EXISTS 'connector'@'%' IDENTIFIED BY 'connector'; CREATE USER IF NOT EXISTS 'connector'@'localhost' IDENTIFIED BY 'connector'; GRANT ALL ON *.* TO 'connector'@'%'; GRANT ALL ON *.* TO 'connector'@'localhost';"
