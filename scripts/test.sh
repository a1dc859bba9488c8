#!/usr/bin/env bash
# Installs and starts what the tests need, then builds and runs all tests.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/services.sh
dotnet test RenraTia.sln --no-restore "$@"
