#!/usr/bin/env bash
# Makes the local PostgreSQL that the API and its tests use ready: installs Debian's postgresql when
# missing, starts its cluster, and creates the role jiaowu (password jiaowu, may create the tests'
# databases) and the database jiaowu. Run as root; safe to run again.
set -euo pipefail
if ! command -v pg_ctlcluster >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
version=$(ls /usr/lib/postgresql | sort -n | tail -n 1)
pg_lsclusters -h | grep -q "^$version main" || pg_createcluster "$version" main
pg_lsclusters -h | grep -q "^$version main .* online" || pg_ctlcluster "$version" main start
for _ in $(seq 30); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done
sql() { su postgres -c "psql -v ON_ERROR_STOP=1 -tAc \"$1\""; }
[ "$(sql "SELECT 1 FROM pg_roles WHERE rolname = 'jiaowu'")" = 1 ] ||
  sql "CREATE ROLE jiaowu LOGIN CREATEDB PASSWORD 'jiaowu'"
[ "$(sql "SELECT 1 FROM pg_database WHERE datname = 'jiaowu'")" = 1 ] ||
  sql "CREATE DATABASE jiaowu OWNER jiaowu"
