#!/usr/bin/env bash
# Starts a private MariaDB on 127.0.0.1:3307 (folder $SOLUS_MARIADB_DIR, default /tmp/solus-mariadb)
# and loads db/solus.sql into solus and db/supervisor.sql into solus_supervisor.
set -e
cd "$(dirname "$0")"
D=${SOLUS_MARIADB_DIR:-/tmp/solus-mariadb}
M="mariadb -uroot -S $D/s.sock"
if ! $M -e "select 1" >/dev/null 2>&1; then
  rm -rf "$D" && mkdir -p "$D"
  mariadb-install-db --no-defaults --datadir="$D/data" --auth-root-authentication-method=normal --lower-case-table-names=1 >/dev/null
  mariadbd --no-defaults --datadir="$D/data" --socket="$D/s.sock" --port=3307 --bind-address=127.0.0.1 \
    --lower-case-table-names=1 --user=root --log-error="$D/err.log" --pid-file="$D/pid" &
  for i in $(seq 60); do $M -e "select 1" >/dev/null 2>&1 && break; sleep 1; done
fi
$M <<'SQL'
DROP DATABASE IF EXISTS solus; CREATE DATABASE solus;
DROP DATABASE IF EXISTS solus_supervisor; CREATE DATABASE solus_supervisor;
CREATE USER IF NOT EXISTS 'solus'@'127.0.0.1' IDENTIFIED BY '<database-password>';
GRANT ALL ON *.* TO 'solus'@'127.0.0.1';
SQL
$M solus < solus.sql
$M solus_supervisor < supervisor.sql
echo "MariaDB ready on 127.0.0.1:3307 ($D)"
