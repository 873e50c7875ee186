#!/bin/bash
# Builds the web application and starts it all on 127.0.0.1: PostgreSQL (the first run creates the
# database and loads the schema), the Mono FastCGI server on port 9000 and nginx on port 8080.
# Run again to restart after a change; ./start.sh stop stops the FastCGI server and nginx.
set -e
cd "$(dirname "$0")"
ROOT="$PWD"
RUN="$ROOT/.run"
PORT=8080

stop() {
    [ -f "$RUN/nginx.pid" ] && kill "$(cat "$RUN/nginx.pid")" 2>/dev/null || true
    [ -f "$RUN/fastcgi.pid" ] && kill "$(cat "$RUN/fastcgi.pid")" 2>/dev/null || true
    rm -f "$RUN/nginx.pid" "$RUN/fastcgi.pid"
    sleep 1
}
stop
[ "$1" = stop ] && exit 0

# PostgreSQL, with the database and the schema on the first run
pg_ctlcluster 15 main status >/dev/null 2>&1 || pg_ctlcluster 15 main start
if ! su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname = 'yearbook'\"" | grep -q 1; then
    su postgres -c "psql -q -c \"CREATE ROLE yearbook LOGIN PASSWORD 'yearbook'\"" 2>/dev/null || true
    su postgres -c "createdb -O yearbook yearbook"
    PGPASSWORD=yearbook psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U yearbook -d yearbook -f src/VellevanX.Core/DBContext/Schema.sql
fi

dotnet build ServerYB.csproj -nologo -v q

mkdir -p "$RUN/tmp" "$RUN/eventlog" "$RUN/s3" "$RUN/cache" "$RUN/temp"
cat > "$RUN/nginx.conf" <<CONF
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
    access_log $RUN/nginx-access.log;
    client_body_temp_path $RUN/tmp;
    fastcgi_temp_path $RUN/tmp;
    client_max_body_size 20m;
    types { image/png png; image/jpeg jpg jpeg; }
    server {
        listen 127.0.0.1:$PORT;
        root $ROOT/web;
        location /assets/ { alias $RUN/s3/; }
        location / {
            fastcgi_pass 127.0.0.1:9000;
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
        }
    }
}
CONF

cd "$ROOT/web"
TMPDIR="$RUN/tmp" MONO_EVENTLOG_TYPE="local:$RUN/eventlog" \
    nohup fastcgi-mono-server4 /applications=/:"$ROOT/web" /socket=tcp:127.0.0.1:9000 > "$RUN/fastcgi.log" 2>&1 &
echo $! > "$RUN/fastcgi.pid"
nginx -c "$RUN/nginx.conf"

for i in $(seq 1 60); do
    if curl -sf "http://127.0.0.1:$PORT/School.aspx?pattern=" >/dev/null; then
        echo "http://127.0.0.1:$PORT/"
        exit 0
    fi
    sleep 1
done
echo "the server did not answer; see $RUN/fastcgi.log" >&2
exit 1
