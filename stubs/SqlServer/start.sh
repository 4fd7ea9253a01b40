#!/usr/bin/env bash
# Stand-in for SQL Server: MariaDB does its work. Installs Debian's mariadb-server when missing,
# starts a server of its own on loopback port 3407 (data folder .mariadb/ at the top of the
# checkout, lower_case_table_names=1) unless one already answers there, from whichever checkout,
# and loads db/schema.sql afresh into the database "solrera" that the config files name.
set -euo pipefail
top=$(cd "$(dirname "$0")/../.." && pwd)
data="$top/.mariadb"
sock="$data/mariadb.sock"
tcp=(--no-defaults --host=127.0.0.1 --port=3407 --user=solrera --password=solrera)

if [ ! -x /usr/sbin/mariadbd ] || ! command -v mariadb-admin >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi

if ! mariadb-admin "${tcp[@]}" ping >/dev/null 2>&1; then
  if [ ! -d "$data/mysql" ]; then
    mkdir -p "$data"
    mariadb-install-db --no-defaults --user=root --datadir="$data" --lower-case-table-names=1 >"$data/install.log" 2>&1
  fi
  setsid /usr/sbin/mariadbd --no-defaults --user=root --datadir="$data" --socket="$sock" --port=3407 \
    --bind-address=127.0.0.1 --lower-case-table-names=1 --log-error="$data/error.log" </dev/null >/dev/null 2>&1 &
  for _ in $(seq 60); do
    mariadb-admin --no-defaults --socket="$sock" ping >/dev/null 2>&1 && break
    sleep 1
  done
  mariadb --no-defaults --socket="$sock" <<'SQL'
CREATE USER IF NOT EXISTS 'solrera'@'127.0.0.1' IDENTIFIED BY 'solrera';
GRANT ALL ON solrera.* TO 'solrera'@'127.0.0.1';
SQL
fi

mariadb "${tcp[@]}" -e 'DROP DATABASE IF EXISTS solrera; CREATE DATABASE solrera;'
mariadb "${tcp[@]}" solrera <"$top/db/schema.sql"
echo "MariaDB (SQL Server stand-in) ready on 127.0.0.1,3407"
