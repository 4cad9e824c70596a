#!/usr/bin/env bash
# Stand-in for the product's installer: prepares this machine so LanteLor can start and reach the
# stand-in endpoint-health service. Run as root; safe to run again (each step only when missing).
#  - /etc/opt/valnovan/devicehealth/https/lantelor.pfx: the service's own localhost certificate
#    (no password), which Kestrel loads with UseHttps(path).
#  - /etc/hosts: dev.endpointhealth.devicevendor.example (the stand-in's host) -> 127.0.0.1.
#  - the system trust store (/etc/ssl/certs, which .NET on Linux reads through OpenSSL) trusts
#    the stand-in CA (stubs/ca/ca.crt).
set -euo pipefail

here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
https_dir=/etc/opt/valnovan/devicehealth/https
pfx="$https_dir/lantelor.pfx"
host=dev.endpointhealth.devicevendor.example
ca_src="$here/ca/ca.crt"
ca_dst=/usr/local/share/ca-certificates/endpoint-health-standin-ca.crt

if [ "$(id -u)" -ne 0 ]; then
    echo "setup.sh: must be run as root" >&2
    exit 1
fi

# Tools: openssl and ca-certificates (update-ca-certificates), from apt only when missing.
missing=()
command -v openssl >/dev/null 2>&1 || missing+=(openssl)
command -v update-ca-certificates >/dev/null 2>&1 || missing+=(ca-certificates)
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends "${missing[@]}"
fi

# The service's localhost certificate.
if [ ! -f "$pfx" ]; then
    mkdir -p "$https_dir"
    chmod 700 "$https_dir"
    tmp="$(mktemp -d)"
    trap 'rm -rf "$tmp"' EXIT
    openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 \
        -subj "/CN=localhost" \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
        -addext "basicConstraints=critical,CA:FALSE" \
        -addext "keyUsage=critical,digitalSignature,keyEncipherment" \
        -addext "extendedKeyUsage=serverAuth" \
        -keyout "$tmp/key.pem" -out "$tmp/cert.pem" 2>/dev/null
    openssl pkcs12 -export -inkey "$tmp/key.pem" -in "$tmp/cert.pem" \
        -name lantelor -passout pass: -out "$pfx"
    chmod 600 "$pfx"
    echo "setup.sh: created $pfx"
fi

# The stand-in's host name.
if ! grep -Eq "^[[:space:]]*127\.0\.0\.1[[:space:]]+([^#]*[[:space:]])?$host([[:space:]]|$)" /etc/hosts; then
    echo "127.0.0.1 $host" >> /etc/hosts
    echo "setup.sh: mapped $host to 127.0.0.1 in /etc/hosts"
fi

# Trust the stand-in CA in the system store.
if [ ! -f "$ca_dst" ] || ! cmp -s "$ca_src" "$ca_dst"; then
    mkdir -p "$(dirname "$ca_dst")"
    cp "$ca_src" "$ca_dst"
    chmod 644 "$ca_dst"
    update-ca-certificates
    echo "setup.sh: trusted $ca_src"
fi
