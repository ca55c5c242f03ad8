#!/usr/bin/env bash
# Compila tutto e lancia i test, con gli stand-in di stubs/: la fonte firme offline e il
# pannello di prova, fermato a fine test.
set -eu
cd "$(dirname "$0")"
export PANEL_URL=${PANEL_URL:-http://127.0.0.1:5180}
dotnet build IxveLor.slnx
bash stubs/signatures/setup.sh
dotnet stubs/Panel/bin/Debug/net10.0/Panel.dll > /dev/null &
panel=$!
trap 'kill $panel 2>/dev/null || true' EXIT
for _ in $(seq 100); do curl -s -o /dev/null "$PANEL_URL" && break; sleep 0.2; done
dotnet test tests/IxveLor.Tests.csproj --no-build
