#!/usr/bin/env bash
# Installs (Debian packages) and starts the triple store (Virtuoso open source) and the cache
# (memcached) on 127.0.0.1; each is left alone when it already answers. Settings:
#   GRASP_SPARQL_URL         Virtuoso's SPARQL endpoint (http://127.0.0.1:8890/sparql): its port
#   GRASP_VIRTUOSO_SQL_PORT  Virtuoso's SQL port (1111)
#   GRASP_VIRTUOSO_PASSWORD  the password of Virtuoso's user dba (dba)
#   GRASP_MEMCACHED_PORT     memcached's port (11211)
# The database lies in .run/virtuoso (git ignores .run).
set -euo pipefail
cd "$(dirname "$0")/.."
export DEBIAN_FRONTEND=noninteractive
url="${GRASP_SPARQL_URL:-http://127.0.0.1:8890/sparql}"
http_port=$(echo "$url" | sed -E 's|^[a-z]+://[^:/]+:([0-9]+).*|\1|')
sql_port="${GRASP_VIRTUOSO_SQL_PORT:-1111}"
password="${GRASP_VIRTUOSO_PASSWORD:-dba}"
memcached_port="${GRASP_MEMCACHED_PORT:-11211}"

answers() {
  (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null
}

if ! command -v virtuoso-t >/dev/null || ! command -v memcached >/dev/null; then
  # the package asks for the password of dba and dav
  printf 'virtuoso-opensource-7 virtuoso-opensource-7/%s password %s\n' \
    dba-password "$password" dba-password-again "$password" | debconf-set-selections
  apt-get update -qq
  apt-get install -y -qq virtuoso-opensource memcached >/dev/null
fi

if ! answers "$memcached_port"; then
  memcached -d -u nobody -l 127.0.0.1 -p "$memcached_port" -U 0
fi

if ! answers "$http_port"; then
  mkdir -p .run/virtuoso
  cat > .run/virtuoso/virtuoso.ini <<INI
[Database]
DatabaseFile = virtuoso.db
ErrorLogFile = virtuoso.log
LockFile = virtuoso.lck
TransactionFile = virtuoso.trx
xa_persistent_file = virtuoso.pxa
[TempDatabase]
DatabaseFile = virtuoso-temp.db
TransactionFile = virtuoso-temp.trx
[Parameters]
ServerPort = 127.0.0.1:$sql_port
DisableUnixSocket = 1
DirsAllowed = ., /usr/share/virtuoso-opensource-7/vad
VADInstallDir = /usr/share/virtuoso-opensource-7/vad/
NumberOfBuffers = 10000
MaxDirtyBuffers = 6000
[HTTPServer]
ServerPort = 127.0.0.1:$http_port
ServerRoot = /var/lib/virtuoso-opensource-7/vsp
ServerThreads = 10
[SPARQL]
ResultSetMaxRows = 10000
INI
  (cd .run/virtuoso && virtuoso-t +configfile virtuoso.ini +wait)
  # a new database has the password dba
  if [ "$password" != dba ] && ! isql-vt "127.0.0.1:$sql_port" dba "$password" exec="status();" >/dev/null 2>&1; then
    isql-vt "127.0.0.1:$sql_port" dba dba exec="set password dba $password;" >/dev/null
  fi
fi
