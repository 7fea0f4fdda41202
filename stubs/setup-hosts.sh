#!/bin/sh
# Prepares this machine for the https and fixed-name stand-ins (run as root): maps the outside servers' names
# that the library fixes to 127.0.0.1 in /etc/hosts, and makes a certificate authority, trusted through
# update-ca-certificates (Debian's Mono takes the machine's authorities from there), and a server certificate
# for those names that stubs/standins/serve.py serves on port 443.
set -e
CERTS=${CIP_STANDIN_CERTS:-/etc/cip-standins}
NAMES="vts.example www.mivonotestserver.example www.mivonogserver1.example www.mivonogserver2.example psl.payments.example psl-staging.payments.example"

for name in $NAMES; do
    grep -Eq "^127\.0\.0\.1[[:space:]].*[[:space:]]$name([[:space:]]|\$)" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
done

if [ ! -f "$CERTS/server.crt" ]; then
    mkdir -p "$CERTS"
    cd "$CERTS"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=CIP stand-in CA" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
        -keyout ca.key -out ca.crt
    openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout server.key -out server.csr
    san="subjectAltName=DNS:localhost,IP:127.0.0.1"
    for name in $NAMES; do san="$san,DNS:$name"; done
    echo "$san" > server.ext
    openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 -extfile server.ext -out server.crt
fi

if ! cmp -s "$CERTS/ca.crt" /usr/local/share/ca-certificates/cip-standin-ca.crt; then
    cp "$CERTS/ca.crt" /usr/local/share/ca-certificates/cip-standin-ca.crt
    update-ca-certificates
fi
