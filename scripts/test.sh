#!/usr/bin/env bash
# Starts the local services the tests use (scripts/services.sh), then builds and runs the tests.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
bash "$root/scripts/services.sh"
dotnet test "$root/SmartTerminal.slnx"
