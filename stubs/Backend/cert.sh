#!/usr/bin/env bash
# Part of the quanoZa chat backend REPLACEMENT (stubs/Backend; not the real backend).
# Makes, if missing, a self-signed loopback certificate: CN=localhost, SAN DNS:localhost,IP:127.0.0.1.
# Usage: cert.sh [DIR]   (DIR defaults to .cert beside this script) -> DIR/cert.pem, DIR/key.pem
# Clients trust it with SSL_CERT_FILE=DIR/cert.pem set before they start.
set -euo pipefail
dir="${1:-$(cd "$(dirname "$0")" && pwd)/.cert}"
mkdir -p "$dir"
if [ -s "$dir/cert.pem" ] && [ -s "$dir/key.pem" ]; then exit 0; fi
tmp="$(mktemp -d "$dir/.tmp.XXXXXX")"
openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -subj "/CN=localhost" \
  -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
  -addext "extendedKeyUsage=serverAuth" \
  -keyout "$tmp/key.pem" -out "$tmp/cert.pem" 2>/dev/null
chmod 600 "$tmp/key.pem"
mv -f "$tmp/key.pem" "$dir/key.pem"
mv -f "$tmp/cert.pem" "$dir/cert.pem"
rmdir "$tmp"
echo "made $dir/cert.pem and $dir/key.pem"
