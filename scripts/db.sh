#!/bin/bash
# Starts PostgreSQL and creates the database csbehere (user csbehere, password csbehere) with
# its schema, unless it is there already; --fresh makes it anew.
set -euo pipefail
cd "$(dirname "$0")/.."
pg_ctlcluster 15 main start 2>/dev/null || true
for i in $(seq 1 30); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done
if [ -z "$(su postgres -c "psql -tAc \"select 1 from pg_roles where rolname = 'csbehere'\"")" ]; then
    su postgres -c "psql -qc \"create user csbehere password 'csbehere'\""
fi
if [ "${1:-}" = "--fresh" ]; then
    su postgres -c "psql -qc 'drop database if exists csbehere with (force)'"
fi
if [ -z "$(su postgres -c "psql -tAc \"select 1 from pg_database where datname = 'csbehere'\"")" ]; then
    su postgres -c "psql -qc 'create database csbehere owner csbehere'"
    PGPASSWORD=csbehere psql -h 127.0.0.1 -U csbehere -d csbehere -q -v ON_ERROR_STOP=1 -f MilaLio/schema.sql
fi
