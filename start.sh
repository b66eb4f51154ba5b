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
# The PDF font that the installer puts in the program-files folder: under Mono
# GetFolderPath(ProgramFilesX86) is "", so the code loads "Nordebex\ARIALUNI.TTF" from the working
# directory (File.Exists looks for that very name, reading maps it to Nordebex/ARIALUNI.TTF).
pdf_font() {
  mkdir -p "$1/Nordebex"
  cp /usr/share/fonts/truetype/dejavu/DejaVuSans.ttf "$1/Nordebex/ARIALUNI.TTF"
  ln -sf Nordebex/ARIALUNI.TTF "$1/Nordebex\\ARIALUNI.TTF"
}
# The PDF viewer stand-in, put in the program's folder as the installer puts spv.exe.
dotnet build stubs/spv/spv.csproj -nologo -v q
for dir in lorrotro stubs/host tests/Connector.Tests; do
  mkdir -p "$dir/bin/Debug/net48"
  cp stubs/spv/bin/Debug/net48/spv.exe "$dir/bin/Debug/net48/"
done
stubs/user32/build.sh
scripts/db.sh
# The services' stand-in keeps its stores across starts; the tests begin from empty ones.
if [ "$mode" = test ]; then rm -rf stubs/services/.store; fi
stubs/services/start.sh

if [ "$mode" = test ]; then
  pdf_font tests/Connector.Tests/bin/Debug/net48
  exec xvfb-run -a dotnet test tests/Connector.Tests "${@:2}"
fi

dotnet build stubs/host/host.csproj -nologo -v q
settings="${XDG_DATA_HOME:-$HOME/.local/share}/Nordebex/nordebex.ini"
if [ ! -f "$settings" ]; then
  mkdir -p "$(dirname "$settings")"
  cp lorrotro/sql/nordebex.ini "$settings"
fi

pdf_font "$root"
if [ "$mode" = host ]; then
  if [ -z "${DISPLAY:-}" ]; then exec xvfb-run -a mono stubs/host/bin/Debug/net48/host.exe HOST; fi
  exec mono stubs/host/bin/Debug/net48/host.exe HOST
fi
if [ -n "${DISPLAY:-}" ]; then
  exec mono lorrotro/bin/Debug/net48/lorrotro.exe
fi
exec xvfb-run -a mono lorrotro/bin/Debug/net48/lorrotro.exe
