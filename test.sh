#!/usr/bin/env bash
# Compila tudo e roda os testes.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/FerramentaSuporte.Tests -nologo -v q
dotnet test tests/FerramentaSuporte.Tests --no-build -nologo
