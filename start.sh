#!/usr/bin/env bash
# Starts quanoZa on the console device (stubs/Device) against the chat backend replacement (stubs/Backend),
# which it starts on loopback unless it already answers there.
#   ./start.sh [DATA_DIR] [--share FILE]     a second device, as another user: ./start.sh .data/device2
set -eu
cd "$(dirname "$0")"
export QUANOZA_BACKEND_URL="${QUANOZA_BACKEND_URL:-https://localhost:5443}"
bash stubs/Backend/cert.sh .data/cert >/dev/null
export SSL_CERT_FILE="$PWD/.data/cert/cert.pem"
dotnet build quanoZa.sln -nologo -v q >&2
if ! curl -s -o /dev/null --cacert "$SSL_CERT_FILE" "$QUANOZA_BACKEND_URL/api/auth/domains"; then
    nohup dotnet stubs/Backend/bin/Debug/net10.0/Backend.dll --urls "$QUANOZA_BACKEND_URL" --certdir .data/cert \
        >> .data/backend.log 2>&1 &
    for i in $(seq 60); do curl -s -o /dev/null --cacert "$SSL_CERT_FILE" "$QUANOZA_BACKEND_URL/api/auth/domains" && break; sleep 0.5; done
    echo "backend replacement at $QUANOZA_BACKEND_URL, log in .data/backend.log" >&2
fi
data="${1:-.data/device1}"
[ $# -gt 0 ] && shift
exec dotnet stubs/Device/bin/Debug/net10.0/quanoZa.Device.dll --data "$data" "$@"
