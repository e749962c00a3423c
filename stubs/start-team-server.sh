#!/usr/bin/env bash
# Stand-in for the team's server and identity provider: starts stubs/Dravonor.TeamServer over HTTPS
# on 127.0.0.1. Run as root on Debian. On first use it makes a local CA and a server certificate
# for 127.0.0.1/localhost and adds the CA to the machine's trust store (update-ca-certificates),
# then builds and starts the server in the background and waits until it answers.
# Safe to run again: existing certificates are kept and a running server is left running.
# `start-team-server.sh stop` stops it. Settings: DRAVONOR_TEAMSERVER_PORT (default 8443) and
# DRAVONOR_TEAMSERVER_DIR (state: certificates, log, PID; default /var/lib/dravonor-teamserver). It writes the server's URL as
# URL=... to DRAVONOR_TEAMSERVER_SETTINGS (default /tmp/dravonor-teamserver/settings) for the tests.
set -euo pipefail
export DRAVONOR_TEAMSERVER_PORT="${DRAVONOR_TEAMSERVER_PORT:-8443}"
dir="${DRAVONOR_TEAMSERVER_DIR:-/var/lib/dravonor-teamserver}"
project="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)/Dravonor.TeamServer"
url="https://127.0.0.1:$DRAVONOR_TEAMSERVER_PORT/.well-known/openid-configuration"
settings="${DRAVONOR_TEAMSERVER_SETTINGS:-/tmp/dravonor-teamserver/settings}"
running() { [[ -f "$dir/server.pid" ]] && kill -0 "$(cat "$dir/server.pid")" 2>/dev/null; }

if [[ "${1:-}" == stop ]]; then
  if running; then
    pid="$(cat "$dir/server.pid")"; kill "$pid"
    while kill -0 "$pid" 2>/dev/null; do sleep 0.2; done
  fi
  rm -f "$dir/server.pid"; exit 0
fi
[[ "$(id -u)" == 0 ]] || { echo "Run as root." >&2; exit 1; }
if ! command -v openssl >/dev/null || ! command -v curl >/dev/null || ! command -v update-ca-certificates >/dev/null; then
  apt-get update && apt-get install -y ca-certificates openssl curl
fi
mkdir -p "$dir" && chmod 700 "$dir"

if [[ ! -f "$dir/server.key" ]]; then
  openssl req -x509 -newkey rsa:2048 -sha256 -days 3650 -nodes -subj "/CN=Dravonor team server test CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout "$dir/ca.key" -out "$dir/ca.crt"
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout "$dir/server.key.new" -out "$dir/server.csr"
  openssl x509 -req -in "$dir/server.csr" -CA "$dir/ca.crt" -CAkey "$dir/ca.key" -CAcreateserial -days 825 -sha256 \
    -extfile <(printf '%s\n' "subjectAltName=IP:127.0.0.1,DNS:localhost" "basicConstraints=critical,CA:FALSE" \
      "keyUsage=critical,digitalSignature,keyEncipherment" "extendedKeyUsage=serverAuth") -out "$dir/server.crt"
  mv "$dir/server.key.new" "$dir/server.key"
fi
if ! cmp -s "$dir/ca.crt" /usr/local/share/ca-certificates/dravonor-teamserver-ca.crt; then
  cp "$dir/ca.crt" /usr/local/share/ca-certificates/dravonor-teamserver-ca.crt
  update-ca-certificates
fi

mkdir -p "$(dirname "$settings")" && echo "URL=https://127.0.0.1:$DRAVONOR_TEAMSERVER_PORT" >"$settings"
if running; then echo "Team server already running (PID $(cat "$dir/server.pid")): $url"; exit 0; fi
dotnet build -c Release -nologo -v q "$project" >"$dir/build.log" 2>&1 || { cat "$dir/build.log" >&2; exit 1; }
DRAVONOR_TEAMSERVER_CERT="$dir/server.crt" DRAVONOR_TEAMSERVER_KEY="$dir/server.key" \
  nohup dotnet "$project/bin/Release/net10.0/Dravonor.TeamServer.dll" >>"$dir/server.log" 2>&1 &
echo $! >"$dir/server.pid"
for _ in $(seq 60); do
  if curl -sf -o /dev/null "$url"; then echo "Team server running (PID $(cat "$dir/server.pid")): $url"; exit 0; fi
  running || break
  sleep 1
done
echo "Team server did not answer; see $dir/server.log" >&2; exit 1
