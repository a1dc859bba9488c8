#!/usr/bin/env bash
# Installs what is missing (Debian packages, NuGet restore) and starts the services the program
# needs if they are not running: PostgreSQL (password of user postgres: postgres), Redis, the
# stand-in for outside servers (stubs/ExternalServices) and moto_server on localhost:9000, the S3
# stand-in that the S3 file storage provider is tried against.
set -euo pipefail
cd "$(dirname "$0")/.."
SUDO=""; [ "$(id -u)" -ne 0 ] && SUDO="sudo"

missing=()
command -v pg_ctlcluster >/dev/null 2>&1 || missing+=(postgresql)
command -v redis-server >/dev/null 2>&1 || missing+=(redis-server)
if [ ${#missing[@]} -gt 0 ]; then
  $SUDO apt-get update -qq
  DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y -qq "${missing[@]}" >/dev/null
fi

if ! pg_isready -h localhost -q 2>/dev/null; then
  $SUDO service postgresql start >/dev/null
  for _ in $(seq 1 30); do pg_isready -h localhost -q && break; sleep 1; done
fi
$SUDO su postgres -c "psql -q -c \"ALTER USER postgres PASSWORD 'postgres'\"" >/dev/null

if ! redis-cli ping >/dev/null 2>&1; then
  $SUDO service redis-server start >/dev/null 2>&1 || redis-server --daemonize yes >/dev/null
  for _ in $(seq 1 30); do redis-cli ping >/dev/null 2>&1 && break; sleep 1; done
fi

if ! (echo >/dev/tcp/localhost/9000) 2>/dev/null; then
  command -v moto_server >/dev/null 2>&1 || python3 -m pip install -q "moto[server]"
  setsid moto_server -H localhost -p 9000 </dev/null >/tmp/moto_server.log 2>&1 &
  for _ in $(seq 1 30); do (echo >/dev/tcp/localhost/9000) 2>/dev/null && break; sleep 1; done
fi

dotnet restore RenraTia.sln --verbosity quiet

# The stand-in for the outside servers (stubs/ExternalServices: SMS vendors, SMTP, WeCom webhook),
# built into its own folder and run in the background; HTTP on 5199, SMTP on 2525.
if ! (echo > /dev/tcp/127.0.0.1/5199) 2>/dev/null; then
  dotnet build stubs/ExternalServices --no-restore --verbosity quiet --nologo -o stubs/ExternalServices/bin/run >/dev/null
  (cd stubs/ExternalServices && exec setsid dotnet bin/run/ExternalServices.dll </dev/null >bin/run/stand-in.log 2>&1) &
  for _ in $(seq 1 30); do (echo > /dev/tcp/127.0.0.1/5199) 2>/dev/null && break; sleep 1; done
fi
