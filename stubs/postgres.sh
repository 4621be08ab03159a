#!/usr/bin/env bash
# Stand-in for the database server: PostgreSQL with the login role dp (password dp) and a fresh sample
# database axdb made from axdb.sql. Run as root.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v pg_ctlcluster >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
pg_ctlcluster 15 main status >/dev/null || pg_ctlcluster 15 main start
as_postgres() { runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 -c "$1"; }
as_postgres "DO \$\$ BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'dp') THEN CREATE ROLE dp LOGIN CREATEDB PASSWORD 'dp'; END IF; END \$\$"
as_postgres "DROP DATABASE IF EXISTS axdb WITH (FORCE)"
as_postgres "CREATE DATABASE axdb OWNER dp"
PGPASSWORD=dp psql -q -v ON_ERROR_STOP=1 -h localhost -U dp -d axdb -f axdb.sql
