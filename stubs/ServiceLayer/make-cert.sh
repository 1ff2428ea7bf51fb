#!/usr/bin/env bash
# Stands in for the SAP Business One Service Layer: makes the self-signed certificate for localhost that the stand-in
# serves (localhost.pfx beside this script) and makes the machine, and Mono, trust it. Skips what is already done.
set -euo pipefail
cd "$(dirname "$0")"
installed=/usr/local/share/ca-certificates/servicelayer-standin-localhost.crt
if [ ! -f localhost.pfx ] || [ ! -f localhost.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
    -addext subjectAltName=DNS:localhost -addext basicConstraints=critical,CA:TRUE \
    -keyout localhost.key -out localhost.crt 2>/dev/null
  openssl pkcs12 -export -inkey localhost.key -in localhost.crt -out localhost.pfx -passout pass:
fi
if ! cmp -s localhost.crt "$installed"; then
  cp localhost.crt "$installed"
  update-ca-certificates >/dev/null 2>&1
  # Debian's ca-certificates-mono hook feeds Mono's store; cert-sync covers a Mono without the hook.
  if command -v cert-sync >/dev/null; then cert-sync --quiet /etc/ssl/certs/ca-certificates.crt; fi
fi
