#!/usr/bin/env bash
# Compila tudo, sobe o stand-in do portal (stubs/) e roda os testes contra ele.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build stubs -nologo -v q
dotnet build tests/FerramentaSuporte.Tests -nologo -v q

# Certificado de desenvolvimento do HTTPS do stand-in, confiado só por esta execução (SSL_CERT_FILE).
certs=$(mktemp -d)
dotnet dev-certs https >/dev/null
dotnet dev-certs https --export-path "$certs/localhost.pem" --format Pem --no-password >/dev/null

(cd stubs/bin/Debug/net10.0 && exec dotnet PortalStandIn.dll >"$certs/stand-in.log" 2>&1) &
pid=$!
trap 'kill $pid 2>/dev/null || true; rm -rf "$certs"' EXIT
for _ in $(seq 60); do
  curl -s -o /dev/null --cacert "$certs/localhost.pem" https://localhost:5443/.well-known/openid-configuration && break
  kill -0 $pid 2>/dev/null || { cat "$certs/stand-in.log"; exit 1; }
  sleep 1
done

SSL_CERT_FILE="$certs/localhost.pem" dotnet test tests/FerramentaSuporte.Tests --no-build -nologo
