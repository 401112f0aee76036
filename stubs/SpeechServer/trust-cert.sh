#!/usr/bin/env bash
# Makes the stand-ins' self-signed certificate for 127.0.0.1 and localhost once, and adds it to
# the system's trust store, so the speech clients' own https checks accept the stand-in as they
# are. Needs root (CI and the developers' machines run as root).
set -euo pipefail
crt=/usr/local/share/ca-certificates/solrivel-stubs.crt
key=/etc/ssl/private/solrivel-stubs.key
if [ -s "$crt" ] && [ -s "$key" ]; then exit 0; fi
command -v openssl >/dev/null || { apt-get update -qq && apt-get install -y -qq openssl; }
command -v update-ca-certificates >/dev/null || { apt-get update -qq && apt-get install -y -qq ca-certificates; }
mkdir -p "$(dirname "$crt")" "$(dirname "$key")"
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=solrivel-stubs" \
  -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" \
  -addext "basicConstraints=critical,CA:TRUE" \
  -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" \
  -addext "extendedKeyUsage=serverAuth" \
  -keyout "$key" -out "$crt" 2>/dev/null
update-ca-certificates >/dev/null
