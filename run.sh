#!/usr/bin/env bash
# Builds the ZalbeNo site and serves it with Mono's fastcgi-mono-server4 behind nginx on 127.0.0.1,
# with its database: PostgreSQL behind the SQL Server stand-in in stubs/SqlServer.
#   ./run.sh        start the site and keep it running (Ctrl-C stops it)
#   ./run.sh test   start it, run the tests in tests/ against it, stop it
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
site=$root/src/ZalbeNo_23Oct2025
data=$root/.data
port=${PORT:-8080}
fastcgi_port=9000
postgres_port=5544
sqlserver_port=1433    # the port in Web.config's ConnectionString
psql="psql -h 127.0.0.1 -p $postgres_port -U postgres -v ON_ERROR_STOP=1 -q"

missing=""
for package in mono-fastcgi-server4 nginx-light mono-devel postgresql unixodbc odbc-postgresql curl; do
    dpkg -s "$package" > /dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

dotnet build "$site/prjZalbeNo.csproj" -nologo -v q
dotnet build "$root/stubs/SqlServer/SqlServer.csproj" -nologo -v q
mkdir -p "$data/postgres"

# initdb refuses root: the cluster belongs to the postgres user, in .data when that user can reach it.
cluster=$data/postgres
chown postgres "$cluster"
runuser -u postgres -- test -w "$cluster" || cluster=$(getent passwd postgres | cut -d: -f6)/zalbeno
postgres_bin=$(ls -d /usr/lib/postgresql/*/bin | tail -1)
if [ ! -f "$cluster/PG_VERSION" ]; then
    runuser -u postgres -- mkdir -p "$cluster"
    runuser -u postgres -- "$postgres_bin/initdb" -D "$cluster" -U postgres -A trust -E UTF8 > /dev/null
fi

pids=()
stop()
{
    kill "${pids[@]}" 2> /dev/null || true
    wait 2> /dev/null || true
    runuser -u postgres -- "$postgres_bin/pg_ctl" -D "$cluster" -m fast -w stop > /dev/null || true
}
trap stop EXIT

runuser -u postgres -- "$postgres_bin/pg_ctl" -D "$cluster" -l "$cluster/server.log" -w start \
    -o "-p $postgres_port -c listen_addresses=127.0.0.1 -k $cluster" > /dev/null
# A test run starts from an empty database; a first start loads the test data as sample data.
if [ "${1:-}" = "test" ]; then
    $psql -d postgres -c "drop database if exists zalbeno"
fi
if [ -z "$($psql -d postgres -tAc "select 1 from pg_database where datname = 'zalbeno'")" ]; then
    $psql -d postgres -c "create database zalbeno"
    $psql -d zalbeno -f "$root/stubs/SqlServer/sqlserver.sql" -f "$root/db/schema.sql" -f "$root/tests/data.sql"
fi
dotnet "$root/stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll" $sqlserver_port $postgres_port > "$data/sqlserver.log" 2>&1 &
pids+=($!)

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
    SITE_URL=$url POSTGRES_PORT=$postgres_port dotnet test "$root/tests" -nologo > "$data/test.log" 2>&1 || status=$?
    cat "$data/test.log"
    passed=$(grep -oP 'Passed:\s+\K\d+' "$data/test.log" | tail -1)
    failed=$(grep -oP 'Failed:\s+\K\d+' "$data/test.log" | tail -1)
    echo "${passed:-0} passed, ${failed:-0} failed"
    exit $status
fi
wait
