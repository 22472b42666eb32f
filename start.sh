#!/bin/bash
# Builds the solution, then serves the image service on http://127.0.0.1:PORT (8080 unless given):
# nginx in front, fastcgi-mono-server4 running the site, and the Columbus stand-in beside them on
# COLUMBUS_PORT, serving COLUMBUS_FOLDER. Ctrl-C stops all three.
set -e
ROOT="$(cd "$(dirname "$0")" && pwd)"
PORT="${1:-8080}"
FASTCGI_PORT="${FASTCGI_PORT:-9000}"
COLUMBUS_PORT="${COLUMBUS_PORT:-8081}"
COLUMBUS_USER="${COLUMBUS_USER:-admin}"
COLUMBUS_PASSWORD="${COLUMBUS_PASSWORD:-columbus}"
COLUMBUS_FOLDER="${COLUMBUS_FOLDER:-$ROOT/images}"
SITE="$ROOT/GalleVan.ImagesService"
RUN="$(mktemp -d)"

dotnet build "$ROOT/GalleVan.slnx" -nologo -v q
mkdir -p "$COLUMBUS_FOLDER"
sed -e "s|@RUN@|$RUN|g" -e "s|@PORT@|$PORT|g" -e "s|@SITE@|$SITE|g" -e "s|@FASTCGI_PORT@|$FASTCGI_PORT|g" \
    "$ROOT/nginx.conf" > "$RUN/nginx.conf"

trap 'kill $(jobs -p) 2>/dev/null; nginx -c "$RUN/nginx.conf" -s stop 2>/dev/null' EXIT
mono "$ROOT/stubs/ColumbusServer/bin/Debug/net48/ColumbusServer.exe" \
    "$COLUMBUS_PORT" "$COLUMBUS_USER" "$COLUMBUS_PASSWORD" "$COLUMBUS_FOLDER" &
fastcgi-mono-server4 /applications=/:"$SITE" /socket=tcp:127.0.0.1:"$FASTCGI_PORT" &
nginx -c "$RUN/nginx.conf"
echo "Images service on http://127.0.0.1:$PORT/api/ping"
wait
