#!/usr/bin/env bash
# Starts the services' stand-in (server.py) on 127.0.0.1:443 and :8443: makes a server
# certificate for the services' host names from the stand-in's CA (ca/), points those names at
# 127.0.0.1 in /etc/hosts, makes the system and Mono trust the CA, and starts the server
# (log in .server.log). Needs root (ports, /etc/hosts, the trust stores).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
hosts="teszt-if.eeszt.gov.hu teszt-sp-if.eeszt.gov.hu api-test.onlineszamla.nav.gov.hu testauth.antsz.hu app.kvery.io nordebex.hu rss.office.eeszt.gov.hu"

mkdir -p "$here/.certs"
if [ ! -f "$here/.certs/server.crt" ]; then
  san=$(printf 'DNS:%s,' $hosts)
  openssl req -newkey rsa:2048 -nodes -keyout "$here/.certs/server.key" -out "$here/.certs/server.csr" -subj "/CN=services stand-in" 2>/dev/null
  printf 'subjectAltName=%sIP:127.0.0.1\n' "$san" > "$here/.certs/san.ext"
  openssl x509 -req -in "$here/.certs/server.csr" -CA "$here/ca/ca.crt" -CAkey "$here/ca/ca.key" -CAcreateserial \
    -CAserial "$here/.certs/ca.srl" -out "$here/.certs/server.crt" -days 3650 -extfile "$here/.certs/san.ext" 2>/dev/null
fi

for h in $hosts; do
  grep -qE "^127\.0\.0\.1[[:space:]]+$h\$" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts
done

if ! cmp -s "$here/ca/ca.crt" /usr/local/share/ca-certificates/connector-stand-in-ca.crt; then
  cp "$here/ca/ca.crt" /usr/local/share/ca-certificates/connector-stand-in-ca.crt
  update-ca-certificates >/dev/null 2>&1
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null
fi

if [ -f "$here/.server.pid" ] && kill -0 "$(cat "$here/.server.pid")" 2>/dev/null; then
  kill "$(cat "$here/.server.pid")"; sleep 1
fi
nohup python3 "$here/server.py" > "$here/.server.log" 2>&1 &
echo $! > "$here/.server.pid"
for i in $(seq 1 30); do
  python3 - <<'PY' && exit 0
import socket, sys
s = socket.socket(); s.settimeout(1)
sys.exit(0 if s.connect_ex(("127.0.0.1", 443)) == 0 else 1)
PY
  sleep 0.5
done
echo "services stand-in did not start; see $here/.server.log" >&2
exit 1
