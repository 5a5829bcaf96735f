#!/usr/bin/env bash
# Builds the site and serves it on http://127.0.0.1:8080: nginx in front of fastcgi-mono-server4
# (127.0.0.1:9000). Makes src/App_Data/brivotix.db from brivotix.sql when it is missing.
# SITE_DIR, PORT, FCGI_PORT, RUN_DIR and NO_BUILD=1 change what it serves (the tests use them).
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
site=${SITE_DIR:-$root/src}
port=${PORT:-8080}
fcgi=${FCGI_PORT:-9000}
run=${RUN_DIR:-$root/.run}

[ -n "${NO_BUILD:-}" ] || dotnet build "$root/src/brivotix.csproj" -nologo -v q
[ -f "$site/App_Data/brivotix.db" ] || sqlite3 "$site/App_Data/brivotix.db" < "$site/App_Data/brivotix.sql"

mkdir -p "$run"
cat > "$run/nginx.conf" <<EOF
daemon off;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events {}
http {
    access_log off;
    client_max_body_size 20m;
    client_body_temp_path $run/client_body;
    fastcgi_temp_path $run/fastcgi;
    proxy_temp_path $run/proxy;
    uwsgi_temp_path $run/uwsgi;
    scgi_temp_path $run/scgi;
    server {
        listen 127.0.0.1:$port;
        root $site;
        location / {
            fastcgi_pass 127.0.0.1:$fcgi;
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
        }
    }
}
EOF

MONO_IOMAP=all fastcgi-mono-server4 --applications=/:"$site" --socket=tcp:127.0.0.1:"$fcgi" > "$run/fastcgi.log" 2>&1 &
mono=$!
trap 'kill $mono 2>/dev/null || true' EXIT
echo "Serving $site on http://127.0.0.1:$port"
nginx -e "$run/nginx-error.log" -c "$run/nginx.conf"
