#!/usr/bin/env bash
# Installs what is missing, starts PostgreSQL, creates the role and database that src/config.ini names,
# then builds everything and runs all tests.
set -euo pipefail
cd "$(dirname "$0")/.."
as_root() { if [ "$(id -u)" = 0 ]; then "$@"; else sudo "$@"; fi; }
as_postgres() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else sudo -u postgres "$@"; fi; }
if ! command -v mono >/dev/null || [ ! -d /usr/lib/postgresql/15 ] || [ ! -f /usr/share/postgresql/15/extension/postgis.control ]; then
    as_root apt-get update -qq
    as_root env DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete postgresql-15 postgresql-15-postgis-3 >/dev/null
fi
pg_isready -q -h 127.0.0.1 -p 5432 || as_root pg_ctlcluster 15 main start
for i in $(seq 30); do pg_isready -q -h 127.0.0.1 -p 5432 && break; sleep 1; done
ini() { sed -n "s/^$1=//p" src/config.ini | tr -d '\r'; }
user=$(ini database_user) password=$(ini database_password) database=$(ini database_name)
as_postgres psql -q -v ON_ERROR_STOP=1 -v u="$user" -v p="$password" -v d="$database" <<'SQL'
SELECT format('CREATE ROLE %I LOGIN PASSWORD %L', :'u', :'p') WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = :'u') \gexec
SELECT format('CREATE DATABASE %I OWNER %I', :'d', :'u') WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = :'d') \gexec
\c :d
CREATE EXTENSION IF NOT EXISTS postgis;
SQL
dotnet test BelteTec.sln
