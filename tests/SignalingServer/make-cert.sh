#!/usr/bin/env bash
# Makes a self-signed certificate for localhost and 127.0.0.1 and adds it to the system's trusted
# certificates, which .NET on Linux reads, so the test signaling server is reached over real HTTPS.
# Usage: make-cert.sh [folder]   (default: cert/ beside this script; needs root for the trust store)
set -euo pipefail
dir="${1:-$(dirname "$0")/cert}"
mkdir -p "$dir"
# A certificate that is still trusted and valid for another day is kept, so repeated runs are quiet.
if [[ -f "$dir/localhost.crt" && -f "$dir/localhost.key" ]] \
    && openssl x509 -in "$dir/localhost.crt" -noout -checkend 86400 >/dev/null \
    && cmp -s "$dir/localhost.crt" /usr/local/share/ca-certificates/syrotro-test-localhost.crt; then
  exit 0
fi
# A leaf (CA:FALSE) is trusted as itself but can sign no other certificate, so trusting it
# system-wide vouches for this test server only.
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=localhost" \
  -addext "basicConstraints=critical,CA:FALSE" \
  -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
  -keyout "$dir/localhost.key" -out "$dir/localhost.crt" 2>/dev/null
cp "$dir/localhost.crt" /usr/local/share/ca-certificates/syrotro-test-localhost.crt
update-ca-certificates >/dev/null
