#!/usr/bin/env bash
# Starts the cloud stand-in on 127.0.0.1 and the app on the stand-in device, pointed at it.
# The arguments go to the cloud stand-in (--id, --code, --on); the device reads its commands
# from standard input. The stand-in's log goes to cloudserver.log.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build MobileKasseReports.slnx -nologo -v q >&2
port="${MOBILEREPORTS_PORT:-20021}"
dotnet stubs/CloudServer/bin/Debug/net10.0/CloudServer.dll --port "$port" "$@" > cloudserver.log 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
until grep -q "CloudServer auf" cloudserver.log 2>/dev/null; do
    kill -0 $server 2>/dev/null || { cat cloudserver.log >&2; exit 1; }
    sleep 0.2
done
MOBILEREPORTS_CLOUD="127.0.0.1:$port" dotnet stubs/Launcher/bin/Debug/net10.0/Launcher.dll
