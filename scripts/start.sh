#!/usr/bin/env bash
# Installs and starts what the program needs, then starts the host (http://localhost:5000 unless
# --urls is given).
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/services.sh
exec dotnet run --project host --no-restore -- "$@"
