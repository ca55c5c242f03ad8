#!/usr/bin/env bash
# Compila tutto e lancia i test, con gli stand-in di stubs/: la fonte firme offline e il
# pannello di prova, fermato a fine test.
set -eu
cd "$(dirname "$0")"
source stubs/up.sh
dotnet test tests/IxveLor.Tests.csproj --no-build
