#!/bin/sh
# Makes a local CA and a server certificate for 127.0.0.1/localhost (certs/, used by
# mailserver.js) and trusts the CA on this machine: /usr/local/share/ca-certificates,
# update-ca-certificates, then Mono's cert-sync. Needs root (as .ci/run runs).
# Each run makes a CA with a new name and file, so the trust of CAs made before (another checkout's)
# stays: Mono's store is keyed by name and cert-sync drops what left the system bundle.
set -e
stamp=$(date +%s%N)
cd "$(dirname "$0")"
mkdir -p certs && cd certs
openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=CardiologyLink test CA $stamp" \
  -keyout ca.key -out ca.crt 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout server.key -out server.csr 2>/dev/null
printf 'subjectAltName=IP:127.0.0.1,DNS:127.0.0.1,DNS:localhost\nextendedKeyUsage=serverAuth\n' > server.ext
openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 365 \
  -extfile server.ext -out server.crt 2>/dev/null
cp ca.crt /usr/local/share/ca-certificates/cardiologylink-test-ca-$stamp.crt
update-ca-certificates >/dev/null 2>&1
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
