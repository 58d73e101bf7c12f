#!/usr/bin/env bash
# Instala e inicia o que falta (MariaDB, ODBC), constrói tudo (os programas em out/, os stubs em
# out/stubs/) e roda os testes xunit; os testes iniciam os stubs de que precisam.
set -euo pipefail
cd "$(dirname "$0")/.."
bash tests/servicos.sh
dotnet build tests/Telviren.Extrator.Tests.csproj -v q -nologo
dotnet test tests/Telviren.Extrator.Tests.csproj --no-build -nologo
