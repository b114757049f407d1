#!/usr/bin/env bash
# ./run.sh serves the site until Ctrl-C; ./run.sh test runs the tests against it instead.
set -e
cd "$(dirname "$0")"
packages="mono-complete mono-fastcgi-server4 nginx-light mariadb-server curl"
if ! dpkg -s $packages > /dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $packages
fi
dotnet build src/ValtaTor.csproj
mkdir -p site/DocuSign site/DocuSigned site/App_Data/Drive run
pids=()
trap 'kill "${pids[@]}" 2> /dev/null; wait' EXIT
fresh=false
if [ ! -d run/db ]; then
    mariadb-install-db --no-defaults --user=root --datadir=$PWD/run/db > run/db-install.log
    fresh=true
fi
mariadbd --no-defaults --user=root --datadir=$PWD/run/db --socket=$PWD/run/mysql.sock --port=3307 \
    --bind-address=127.0.0.1 --sql-mode=MSSQL > run/mariadb.log 2>&1 &
pids+=($!)
db="mariadb --no-defaults -S $PWD/run/mysql.sock -u root"
until $db -e '' 2> /dev/null; do sleep 1; done
if $fresh; then
    $db < stubs/mariadb.sql
    $db dbo < src/schema.sql
fi
fastcgi-mono-server4 /applications=/:$PWD/site /socket=tcp:127.0.0.1:9000 > run/mono.log 2>&1 &
pids+=($!)
nginx -p $PWD -c stubs/nginx.conf &
pids+=($!)
url=http://127.0.0.1:8080/frmeSign.aspx
for i in $(seq 120); do curl -sf $url > /dev/null && break; sleep 1; done
if [ "$1" = test ]; then
    SITE=$PWD/site dotnet test tests
else
    echo "Serving $url (Ctrl-C stops it)"
    wait
fi
