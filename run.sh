#!/usr/bin/env bash
# Builds the ZalbeNo site and serves it with Mono's fastcgi-mono-server4 behind nginx on 127.0.0.1.
#   ./run.sh        start the site and keep it running (Ctrl-C stops it)
#   ./run.sh test   start it, run the tests in tests/ against it, stop it
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
site=$root/src/ZalbeNo_23Oct2025
data=$root/.data
port=${PORT:-8080}
fastcgi_port=${FASTCGI_PORT:-9000}

missing=""
for package in mono-fastcgi-server4 nginx-light mono-devel; do
    dpkg -s "$package" > /dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

dotnet build "$site/prjZalbeNo.csproj" -nologo -v q
mkdir -p "$data"

pids=()
stop()
{
    kill "${pids[@]}" 2> /dev/null || true
    wait 2> /dev/null || true
}
trap stop EXIT

fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$fastcgi_port > "$data/fastcgi.log" 2>&1 &
pids+=($!)
sed -e "s|@PORT@|$port|; s|@FASTCGI_PORT@|$fastcgi_port|; s|@DATA@|$data|; s|@SITE@|$site|" "$root/nginx.conf" > "$data/nginx.conf"
nginx -p "$data" -c "$data/nginx.conf" -g "daemon off;" &
pids+=($!)

url=http://127.0.0.1:$port/
for attempt in $(seq 120); do
    curl -sf -o /dev/null "${url}YTDAvailability.aspx" && break
    sleep 1
done
echo "ZalbeNo is served at ${url}DynamicLogin.html"

if [ "${1:-}" = "test" ]; then
    status=0
    SITE_URL=$url dotnet test "$root/tests" -nologo > "$data/test.log" 2>&1 || status=$?
    cat "$data/test.log"
    passed=$(grep -oP 'Passed:\s+\K\d+' "$data/test.log" | tail -1)
    failed=$(grep -oP 'Failed:\s+\K\d+' "$data/test.log" | tail -1)
    echo "${passed:-0} passed, ${failed:-0} failed"
    exit $status
fi
wait
