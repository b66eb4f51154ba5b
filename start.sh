#!/usr/bin/env bash
# Builds the connector and its stand-ins, then
#   ./start.sh        starts the program (its main window; under xvfb-run when there is no display)
#   ./start.sh host   starts the host stand-in: one command per line on standard input
#   ./start.sh test   runs the tests (further arguments go to dotnet test, e.g. --filter)
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
cd "$root"
mode=${1:-run}

export MONO_IOMAP=all
export MONO_CONFIG="$root/stubs/user32/mono.config"
stubs/user32/build.sh
scripts/db.sh
stubs/services/start.sh

if [ "$mode" = test ]; then
  exec xvfb-run -a dotnet test tests/Connector.Tests "${@:2}"
fi

dotnet build stubs/host/host.csproj -nologo -v q
settings="${XDG_DATA_HOME:-$HOME/.local/share}/Nordebex/nordebex.ini"
if [ ! -f "$settings" ]; then
  mkdir -p "$(dirname "$settings")"
  cp 002_lorrotro/sql/nordebex.ini "$settings"
fi

if [ "$mode" = host ]; then
  exec mono stubs/host/bin/Debug/net48/host.exe HOST
fi
if [ -n "${DISPLAY:-}" ]; then
  exec mono 002_lorrotro/bin/Debug/net48/lorrotro.exe
fi
exec xvfb-run -a mono 002_lorrotro/bin/Debug/net48/lorrotro.exe
