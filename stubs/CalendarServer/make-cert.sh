#!/usr/bin/env bash
# Makes the calendar server stand-in's self-signed certificate for 127.0.0.1 (its HTTPS, for Exchange Web Services)
# and trusts it on this machine. Needs openssl and, as root, update-ca-certificates.
# usage: make-cert.sh [dir]   (default ~/.calendar-server; the server reads cert.pem and key.pem there)
set -euo pipefail
dir=${1:-$HOME/.calendar-server}
mkdir -p "$dir"
if [ ! -f "$dir/cert.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=127.0.0.1" \
        -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" \
        -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
fi
cp "$dir/cert.pem" /usr/local/share/ca-certificates/calendar-server-stand-in.crt
update-ca-certificates >/dev/null
