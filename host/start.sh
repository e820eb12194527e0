#!/usr/bin/env bash
# Serves a site (default: site/) with fastcgi-mono-server4 behind nginx, both on 127.0.0.1.
# Usage: PORT=8080 bash host/start.sh [SITE]; FCGI_PORT defaults to PORT + 1. Stops on TERM or Ctrl-C.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
site=$(cd "${1:-$here/../site}" && pwd)
PORT=${PORT:-8080}
FCGI_PORT=${FCGI_PORT:-$((PORT + 1))}
run=$(mktemp -d)
sed -e "s/@PORT@/$PORT/" -e "s/@FCGI_PORT@/$FCGI_PORT/" "$here/nginx.conf" > "$run/nginx.conf"
trap 'kill $(jobs -p) 2>/dev/null; rm -rf "$run"' EXIT
trap 'exit 0' INT TERM
fastcgi-mono-server4 /applications=/:"$site"/ /socket=tcp:127.0.0.1:"$FCGI_PORT" &
nginx -p "$run" -c "$run/nginx.conf" -e stderr -g 'daemon off;' &
echo "serving $site on http://127.0.0.1:$PORT/"
wait
