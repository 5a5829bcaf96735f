#!/usr/bin/env bash
# Builds the site, serves a copy of it on http://127.0.0.1:8090 (fastcgi on 9010), runs the
# end-to-end tests in tests/ against it, and stops it afterwards, also when a test fails.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
work=$(mktemp -d)

dotnet build "$root/src/brivotix.csproj" -nologo -v q
mkdir -p "$work/site"
cp -r "$root/src/." "$work/site/"
rm -rf "$work/site/obj" "$work/site/App_Data/brivotix.db"

SITE_DIR="$work/site" PORT=8090 FCGI_PORT=9010 RUN_DIR="$work/run" NO_BUILD=1 \
    setsid "$root/start.sh" > "$work/start.log" 2>&1 &
site=$!
trap 'kill -- -$site 2>/dev/null || true; rm -rf "$work"' EXIT

for i in $(seq 1 120); do
    [ "$(curl -s -o /dev/null -w '%{http_code}' http://127.0.0.1:8090/Accounts/Login)" = 200 ] && break
    sleep 1
done

SITE_URL=http://127.0.0.1:8090 SITE_DIR="$work/site" dotnet test "$root/tests" "$@" ||
    { tail -n 50 "$work/run/fastcgi.log"; exit 1; }
