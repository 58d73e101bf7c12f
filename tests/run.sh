#!/usr/bin/env bash
# Constrói tudo (os três programas em out/) e roda os testes xunit.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/Telviren.Extrator.Tests.csproj -v q -nologo
dotnet test tests/Telviren.Extrator.Tests.csproj --no-build -nologo
