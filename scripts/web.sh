#!/bin/bash
# Serves the web apps with nginx + fastcgi-mono-server4 on 127.0.0.1 (runtime files under .run/web).
# Usage: web.sh start [app ...] | stop     (start with no names serves all four)
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
RUN="$ROOT/.run/web"
mkdir -p "$RUN" "$ROOT/.run/logs"
# name  nginx-port  fastcgi-port  site folder
APPS="PromptService 8081 9081 PromptService
GuestProfileService 8082 9082 GuestProfileService
PromptAdminUI 8083 9083 PromptAdmin.UI
Engage 8084 9084 Engage"

stop() {
  [ -f "$RUN/nginx.pid" ] && kill "$(cat "$RUN/nginx.pid")" 2>/dev/null
  for f in "$RUN"/*.fcgi.pid; do [ -f "$f" ] && kill "$(cat "$f")" 2>/dev/null; rm -f "$f"; done
  sleep 1
}

if [ "$1" = "stop" ]; then stop; exit 0; fi
stop
shift
if [ $# -gt 0 ]; then APPS="$(grep -wE "^($(IFS='|'; echo "$*"))" <<<"$APPS")"; fi
export MONO_IOMAP=all
# Mono reads "/page.aspx" as a file URI unless told to parse URIs as .NET does (redirect checks rely on it).
export MONO_URI_DOTNETRELATIVEORABSOLUTE=true
servers=""
while read -r name port fport dir; do
  mkdir -p "$ROOT/$dir/logs"
  nohup fastcgi-mono-server4 /applications=/:"$ROOT/$dir" /socket=tcp:127.0.0.1:"$fport" \
    /logfile="$RUN/$name.fcgi.log" /loglevels=Standard >"$RUN/$name.out" 2>&1 &
  echo $! >"$RUN/$name.fcgi.pid"
  servers="$servers
  server {
    listen 127.0.0.1:$port;
    root $ROOT/$dir;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO \"\";
      fastcgi_pass 127.0.0.1:$fport;
    }
  }"
done <<<"$APPS"

cat >"$RUN/nginx.conf" <<CONF
user root;
worker_processes 1;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events { worker_connections 256; }
http {
  access_log $RUN/nginx-access.log;
  client_body_temp_path $RUN/tmp;
  fastcgi_temp_path $RUN/tmp;
  proxy_temp_path $RUN/tmp;
  $servers
}
CONF
mkdir -p "$RUN/tmp"
nginx -c "$RUN/nginx.conf" -p "$RUN"
while read -r name port fport dir; do
  echo "$name: http://127.0.0.1:$port/"
done <<<"$APPS"
