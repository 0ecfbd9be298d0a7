#!/usr/bin/env bash
# Builds everything and runs the tests against the chat backend replacement (stubs/Backend), started here on loopback.
set -eu
cd "$(dirname "$0")"
dotnet build quanoZa.sln -nologo
bash stubs/Backend/cert.sh .data/cert >/dev/null
export SSL_CERT_FILE="$PWD/.data/cert/cert.pem"
export QUANOZA_BACKEND_URL="https://localhost:5444" QUANOZA_BACKEND_LOG="$PWD/.data/test-backend.log"
dotnet stubs/Backend/bin/Debug/net10.0/Backend.dll --urls "$QUANOZA_BACKEND_URL" --certdir .data/cert \
    > "$QUANOZA_BACKEND_LOG" 2>&1 &
backend=$!
trap 'kill $backend' EXIT
for i in $(seq 60); do curl -s -o /dev/null --cacert "$SSL_CERT_FILE" "$QUANOZA_BACKEND_URL/api/auth/domains" && break; sleep 0.5; done
dotnet test quanoZa.sln --no-build -nologo
