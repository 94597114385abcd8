#!/bin/bash
# Stand-in for the Solus web service: starts fastcgi-mono-server4 and nginx in the background and waits until
# http://127.0.0.1:8580/Service.asmx answers. Received DataSets go to $SOLUSWEBSERVICE_PASTA (default /tmp/soluswebservice).
URL="http://127.0.0.1:8580/Service.asmx?wsdl"
curl -sf -o /dev/null "$URL" && exit 0
AQUI=$(cd "$(dirname "$0")" && pwd)
LOGS=/tmp/soluswebservice-nginx
mkdir -p $LOGS
export SOLUSWEBSERVICE_PASTA=${SOLUSWEBSERVICE_PASTA:-/tmp/soluswebservice}
fastcgi-mono-server4 /socket=tcp:127.0.0.1:8581 /applications=/:$AQUI > $LOGS/fastcgi.log 2>&1 < /dev/null &
echo $! > $LOGS/fastcgi.pid
nginx -p $LOGS/ -c $AQUI/nginx.conf || exit 1
for i in $(seq 60); do
    curl -sf -o /dev/null "$URL" && exit 0
    sleep 1
done
echo "Service.asmx não respondeu; veja $LOGS" >&2
exit 1
