#!/bin/bash
# Builds the web application, makes the database ready (schema and, when it is empty, the seed
# data) and serves the application on http://127.0.0.1:8080 (nginx and fastcgi-mono-server4).
set -euo pipefail
cd "$(dirname "$0")/.."
export DEBIAN_FRONTEND=noninteractive
if ! dpkg -s mono-complete postgresql mono-fastcgi-server4 nginx >/dev/null 2>&1; then
    apt-get update -qq
    apt-get install -y -qq mono-complete postgresql mono-fastcgi-server4 nginx >/dev/null
fi
bash scripts/db.sh
if [ "$(PGPASSWORD=csbehere psql -h 127.0.0.1 -U csbehere -d csbehere -tAc 'select count(*) from person')" = "0" ]; then
    PGPASSWORD=csbehere psql -h 127.0.0.1 -U csbehere -d csbehere -q -v ON_ERROR_STOP=1 -f CSBeHereWEB/seed.sql
fi
dotnet build CSBeHereWEB/CSBeHereWEB.csproj -v q -nologo

ROOT="$PWD/CSBeHereWEB"
RUN=/tmp/csbehere-web
mkdir -p "$RUN"
# End the servers of an earlier start and wait until they are gone, so that their ports are free.
for pidfile in "$RUN/nginx.pid" "$RUN/fastcgi.pid"; do
    pid=$(cat "$pidfile" 2>/dev/null) || continue
    kill "$pid" 2>/dev/null || true
    while kill -0 "$pid" 2>/dev/null; do sleep 0.2; done
done
sed "s|@ROOT@|$ROOT|; s|@RUN@|$RUN|g" CSBeHereWEB/nginx.conf > "$RUN/nginx.conf"
nohup fastcgi-mono-server4 /applications=/:"$ROOT" /socket=tcp:127.0.0.1:9000 > "$RUN/fastcgi.log" 2>&1 &
echo $! > "$RUN/fastcgi.pid"
nginx -c "$RUN/nginx.conf"
echo "Serving http://127.0.0.1:8080 (sign in as admin)"
