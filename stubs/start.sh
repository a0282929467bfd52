#!/usr/bin/env bash
# The start: sets this machine up, builds, starts the server stand-in in the background and waits
# until it answers, runs the phone stand-in in the foreground with the arguments given (its
# commands come from standard input), and stops the server when the phone quits.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
bash "$here/setup.sh"
dotnet build "$here/.." -nologo -v q -clp:"ErrorsOnly;NoSummary" >&2
dotnet "$here/Server/bin/Debug/net10.0/Tempores.Server.dll" --certs "$here/.certs" >&2 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
for _ in $(seq 1 100); do
  curl -s -o /dev/null https://timesheet.example/ && break
  sleep 0.2
done
dotnet "$here/Host/bin/Debug/net10.0/Tempores.Host.dll" "$@"
