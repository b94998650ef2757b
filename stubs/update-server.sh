#!/usr/bin/env bash
# Stand-in for the update server https://updates.example (not reachable here): serves stubs/run/www
# over HTTPS on port 443 with Debian's openssl, under a throw-away CA that Mono is told to trust, with
# updates.example mapped to this machine. A release is published by putting its zip and its release
# document (as quavidor-torterio-import-update.json) into stubs/run/www/downloads/.
# Usage: bash stubs/update-server.sh [stop]. Needs root (port 443, /etc/hosts).
set -eu
run=$(cd "$(dirname "$0")" && pwd)/run
if [ "${1:-}" = stop ]; then pkill -f "openssl s_server -quiet -accept 443" || true; exit 0; fi
mkdir -p "$run/www/downloads"; cd "$run"
if [ ! -f server.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Torterio test CA $(date +%s%N)" -keyout ca.key -out ca.pem 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=updates.example" -keyout server.key -out server.csr 2>/dev/null
  printf 'subjectAltName=DNS:updates.example\n' > server.ext
  openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 3650 -extfile server.ext -out server.pem 2>/dev/null
fi
cert-sync --quiet --user ca.pem >/dev/null
answers(){ (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; }
grep -q '[[:space:]]updates\.example$' /etc/hosts || echo '127.0.0.1 updates.example' >> /etc/hosts
if ! answers; then
  (cd www && exec nohup openssl s_server -quiet -accept 443 -cert ../server.pem -key ../server.key -WWW >/dev/null 2>&1) &
  for _ in $(seq 50); do answers && break; sleep 0.1; done
fi
echo "update server: https://updates.example/ serving $run/www"
