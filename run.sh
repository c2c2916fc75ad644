#!/usr/bin/env bash
# ./run.sh test：安裝、啟動 PostgreSQL、建立資料庫、建置並執行測試
# ./run.sh start：同樣準備後啟動 CGSS 替代服務、fastcgi-mono-server4 與 nginx(http://127.0.0.1:8080/WebForm1.aspx)
set -euo pipefail
cd "$(dirname "$0")"
tmpPackages="mono-complete postgresql"
[ "${1:-}" = start ] && tmpPackages="$tmpPackages mono-fastcgi-server4 nginx"
if ! dpkg -s $tmpPackages >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y $tmpPackages
fi
read tmpVersion tmpCluster tmpPort tmpStatus tmpOther < <(pg_lsclusters -h | head -1)
if [ "${tmpStatus%%,*}" != online ]; then
  rm -f /var/run/postgresql/.s.PGSQL.$tmpPort.lock # 上次未正常關閉留下的鎖檔，其 PID 可能已被別的程序沿用而擋住啟動
  pg_ctlcluster $tmpVersion $tmpCluster start
fi
sql() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -Atq "$@"; }
[ "$(sql -c "SELECT 1 FROM pg_roles WHERE rolname = 'cgss'")" ] || sql -c "CREATE ROLE cgss LOGIN PASSWORD 'cgss'"
[ "$(sql -c "SELECT 1 FROM pg_database WHERE datname = 'cgss'")" ] || sql -c "CREATE DATABASE cgss OWNER cgss"
export PGPASSWORD=cgss
psql -h 127.0.0.1 -U cgss -d cgss -v ON_ERROR_STOP=1 -q -f db/schema.sql
case "${1:-}" in
test)
  dotnet test tests/CGSSWebTest.Tests
  ;;
start)
  dotnet build src/CGSSWebTest/CGSSWebTest.csproj
  dotnet build stubs/CGSSServer/CGSSServer.csproj
  read tmpAccount tmpPassword < <(psql -h 127.0.0.1 -U cgss -d cgss -AtF ' ' -c "SELECT Account, Password FROM CGSSParameter")
  trap 'kill $(jobs -p) 2>/dev/null' EXIT
  mono stubs/CGSSServer/bin/Debug/net48/CGSSServer.exe http://127.0.0.1:8081/ "$tmpAccount" "$tmpPassword" &
  fastcgi-mono-server4 /applications=/:"$PWD/src/CGSSWebTest" /socket=tcp:127.0.0.1:9000 &
  nginx -c "$PWD/nginx.conf" &
  echo "The page is at http://127.0.0.1:8080/WebForm1.aspx (Ctrl-C stops it)"
  wait
  ;;
*)
  echo "usage: ./run.sh test|start" >&2; exit 2
  ;;
esac
