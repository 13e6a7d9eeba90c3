#!/bin/bash
# Builds and starts the service in the foreground until stopped (Ctrl+C): Debian's
# mono-fastcgi-server4 serves src/ (GeoInfoVIntegra.asmx) behind nginx on 127.0.0.1:$PORT (8080).
set -e
cd "$(dirname "$0")"
make
PORT=${PORT:-8080}
FCGI_PORT=${FCGI_PORT:-$((PORT + 1))}
RUN=$(mktemp -d)
cat > "$RUN/nginx.conf" <<CONF
daemon off;
pid $RUN/nginx.pid;
error_log stderr;
events {}
http {
  access_log off;
  client_body_temp_path $RUN/body;
  fastcgi_temp_path $RUN/fastcgi;
  server {
    listen 127.0.0.1:$PORT;
    root $PWD/src;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:$FCGI_PORT;
    }
  }
}
CONF
nginx -c "$RUN/nginx.conf" -p "$RUN" &
NGINX=$!
trap 'kill $NGINX 2>/dev/null; rm -rf "$RUN"' EXIT
echo "GeoInfoVIntegra: http://127.0.0.1:$PORT/GeoInfoVIntegra.asmx"
LD_LIBRARY_PATH="$PWD/stubs/bin" fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:$FCGI_PORT
