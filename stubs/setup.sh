#!/usr/bin/env bash
# Points the host names of the app's servers at this machine and trusts the certificate of the
# server stand-in (stubs/Server). Needs root; running it again changes nothing.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
names="timesheet.example worktime-api.example worktime.example api.skybiometry.com"

grep -q "timesheet.example" /etc/hosts || echo "127.0.0.1 $names" >> /etc/hosts

certs="$here/.certs"
if [ ! -f "$certs/server.crt" ]; then
  mkdir -p "$certs"
  san=$(printf 'DNS:%s,' $names)
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=timesheet.example" \
    -addext "subjectAltName=${san%,}" -keyout "$certs/server.key" -out "$certs/server.crt" 2>/dev/null
fi
if ! cmp -s "$certs/server.crt" /usr/local/share/ca-certificates/tempores-stub.crt; then
  cp "$certs/server.crt" /usr/local/share/ca-certificates/tempores-stub.crt
  update-ca-certificates --fresh >/dev/null 2>&1
fi
