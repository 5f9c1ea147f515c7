#!/usr/bin/env bash
# Serves the site on http://127.0.0.1:PORT/ with nginx in front of fastcgi-mono-server4, until
# stopped; stopping it stops both.  Usage: bash start.sh PORT [SITE_DIR]  (SITE_DIR: src/ here)
set -eu
port=${1:?usage: bash start.sh PORT [SITE_DIR]}
site=$(cd "${2:-$(dirname "$0")/src}" && pwd)
run=$(mktemp -d)
cat >"$run/nginx.conf" <<CONF
user root;
worker_processes 1;
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
  include /etc/nginx/mime.types;
  types { text/xml xsl; }
  access_log off;
  client_body_temp_path $run;
  fastcgi_temp_path $run;
  proxy_temp_path $run;
  uwsgi_temp_path $run;
  scgi_temp_path $run;
  server {
    listen 127.0.0.1:$port;
    root $site;
    index Default.aspx;
    location ~ \.aspx\$ {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass unix:$run/mono.sock;
    }
  }
}
CONF
fastcgi-mono-server4 /applications=/:"$site" /socket=unix:"$run/mono.sock" /printlog=false &
mono_pid=$!
trap 'kill $mono_pid 2>/dev/null; nginx -c "$run/nginx.conf" -s stop 2>/dev/null; rm -rf "$run"' EXIT
trap 'exit 0' INT TERM
nginx -c "$run/nginx.conf" -e "$run/error.log"
echo "Serving $site on http://127.0.0.1:$port/"
wait $mono_pid
