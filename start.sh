#!/usr/bin/env bash
# Starts the program on 127.0.0.1:8080: the passport (/passport/) and two sites, /app1/ (web mode) and
# /app2/ (DLL mode, UCenter on), under fastcgi-mono-server4 behind nginx, with the SQL Server stand-in
# (127.0.0.1:1433) and the UCenter stand-in (127.0.0.1:8091). Everything lives in run/, made anew.
#   ./start.sh               installs what is missing, builds, starts; Ctrl-C stops everything
#   ./start.sh --background  the same, but returns once every application answers
#   ./start.sh stop          stops what a background start started
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD

stop() {
  [ -f run/pids ] || return 0
  for pid in $(cat run/pids); do kill -TERM -- "-$pid" 2>/dev/null || true; done
  rm -f run/pids
}
if [ "${1:-}" = stop ]; then stop; exit 0; fi

./install.sh
stop
rm -rf run
mkdir -p run/nginx/logs run/nginx/tmp run/mono
started() { echo $! >> run/pids; }

# the applications: the passport, and two sites made from 001_NorvoNixAPI/web
cp -r 002_LorvoRiaAPI/web run/passport
cp -r 001_NorvoNixAPI/web run/app1
cp -r 001_NorvoNixAPI/web run/app2
mkdir -p run/passport/bin run/app1/bin run/app2/bin
cp 002_LorvoRiaAPI/bin/Debug/net48/*.dll run/passport/bin/
cp 001_NorvoNixAPI/bin/Debug/net48/*.dll run/app1/bin/
cp 001_NorvoNixAPI/bin/Debug/net48/*.dll run/app2/bin/
sed -i -e 's#/app2/api/APIResponse.aspx#/app1/api/APIResponse.aspx#' -e '/"op_apitype"/s/"1"/"0"/' \
  -e 's/app1key/app2key/' -e '/"op_apiappid"/s/"1"/"2"/' -e '/"uc_enable"/s/false/true/' run/app2/api/api.config
sed -i -e 's/app1_/app2_/' -e 's/Initial Catalog=app1/Initial Catalog=passport/' run/app2/web.config

# the databases: the passport's (which app2 shares) with both apps registered, and app1's own
cat > run/apps.sql <<'SQL'
INSERT INTO [Passport_app] (appid,appname,appurl,appkey,apptype,appurlpath) VALUES (1,'app1','http://127.0.0.1:8080/app1/','app1key',1,'PassportBridgeHandler.ashx');
INSERT INTO [Passport_app] (appid,appname,appurl,appkey,apptype,appurlpath) VALUES (2,'app2','http://127.0.0.1:8080/app2/','app2key',0,'PassportBridgeHandler.ashx');
SQL
setsid dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll --data run/sqldata \
  --init passport=002_LorvoRiaAPI/sql/passport.sql --init passport=001_NorvoNixAPI/sql/site.sql \
  --init passport=run/apps.sql --init app1=001_NorvoNixAPI/sql/site.sql > run/sqlserver.log 2>&1 &
started
setsid mono stubs/UCenter/bin/Debug/net48/UCenter.exe --port 8091 --key uckey > run/ucenter.log 2>&1 &
started

(cd run/mono && HOME=$PWD TMPDIR=$PWD MONO_THREADS_PER_CPU=50 exec setsid fastcgi-mono-server4 \
  --applications=/passport/:$root/run/passport,/app1/:$root/run/app1,/app2/:$root/run/app2 \
  --socket=tcp:127.0.0.1:9000 > ../fastcgi.log 2>&1) &
started

cat > run/nginx/nginx.conf <<CONF
daemon off;
pid logs/nginx.pid;
error_log logs/error.log;
events { worker_connections 4096; }
http {
    access_log logs/access.log;
    client_body_temp_path tmp/body;
    fastcgi_temp_path tmp/fastcgi;
    proxy_temp_path tmp/proxy;
    scgi_temp_path tmp/scgi;
    uwsgi_temp_path tmp/uwsgi;
    server {
        listen 127.0.0.1:8080;
        fastcgi_param QUERY_STRING \$query_string;
        fastcgi_param REQUEST_METHOD \$request_method;
        fastcgi_param CONTENT_TYPE \$content_type;
        fastcgi_param CONTENT_LENGTH \$content_length;
        fastcgi_param SCRIPT_NAME \$fastcgi_script_name;
        fastcgi_param REQUEST_URI \$request_uri;
        fastcgi_param DOCUMENT_ROOT \$document_root;
        fastcgi_param SERVER_PROTOCOL \$server_protocol;
        fastcgi_param REMOTE_ADDR \$remote_addr;
        fastcgi_param SERVER_ADDR \$server_addr;
        fastcgi_param SERVER_PORT \$server_port;
        fastcgi_param SERVER_NAME \$host;
        fastcgi_param PATH_INFO "";
        fastcgi_param SCRIPT_FILENAME \$request_filename;
        location ~ /bin/|\.(config|dll)\$ { return 404; }
        location /passport/ { alias $root/run/passport/; fastcgi_pass 127.0.0.1:9000; }
        location /app1/ { alias $root/run/app1/; fastcgi_pass 127.0.0.1:9000; }
        location /app2/ { alias $root/run/app2/; fastcgi_pass 127.0.0.1:9000; }
    }
}
CONF
setsid nginx -c "$root/run/nginx/nginx.conf" -p "$root/run/nginx/" > run/nginx/console.log 2>&1 &
started
trap 'stop; exit 130' INT TERM

# each application answers before it counts as ready; a site's APIResponse page gets 20 requests that
# end the response inside a catch, since Mono gets the first few of those wrong (see README)
for url in passport/api/PassportHandler.ashx app1/api/UCenterHandler.ashx app2/api/UCenterHandler.ashx; do
  for i in $(seq 300); do
    [ "$(curl -s -o /dev/null -w '%{http_code}' --max-time 60 "http://127.0.0.1:8080/$url")" = 200 ] && break
    [ "$i" = 300 ] && { echo "http://127.0.0.1:8080/$url does not answer; see run/" >&2; stop; exit 1; }
    sleep 0.2
  done
done
for app in app1 app2; do
  for i in $(seq 20); do
    curl -s -o /dev/null -H 'Content-Type: text/xml' http://127.0.0.1:8080/$app/api/APIResponse.aspx \
      -d '<Request><appid/><syskey>0000000000000000</syskey><action>checkname</action><username>warmup</username></Request>'
  done
done
grep -q listening run/ucenter.log || { echo "the UCenter stand-in did not start; see run/ucenter.log" >&2; stop; exit 1; }

echo "ready:"
echo "  passport  http://127.0.0.1:8080/passport/api/PassportHandler.ashx"
echo "  app1      http://127.0.0.1:8080/app1/  (web mode; example: app1/example.ashx)"
echo "  app2      http://127.0.0.1:8080/app2/  (DLL mode; example: app2/example.ashx)"
[ "${1:-}" = --background ] && exit 0
echo "Ctrl-C stops everything"
wait
