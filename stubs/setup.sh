#!/usr/bin/env bash
# Stand-in for the app's backend API: local TLS (CA + server cert), system trust and /etc/hosts for apiv1.* hosts. Idempotent, run as root.
set -euo pipefail
certs="$(cd "$(dirname "$0")" && pwd)/Backend/certs"
hosts=()
for p in "" 1 2 3 4 5 6 7 8 10; do hosts+=("apiv1.${p}portal.example"); done

command -v openssl >/dev/null || { apt-get update && apt-get install -y openssl ca-certificates; }
mkdir -p "$certs" && cd "$certs"
if [ ! -f ca.crt ] || [ ! -f ca.key ]; then
  openssl req -quiet -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -subj "/CN=Obvilio Stand-in Backend CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout ca.key -out ca.crt
  rm -f server.crt
fi
if [ ! -f server.crt ] || [ ! -f server.key ]; then
  san=$(printf 'DNS:%s,' "${hosts[@]}")
  openssl req -quiet -newkey rsa:2048 -nodes -sha256 -subj "/CN=${hosts[0]}" -keyout server.key -out server.csr
  printf 'basicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\nsubjectAltName=%s\n' "${san%,}" > server.ext
  openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 -sha256 -extfile server.ext -out server.crt
  rm -f server.csr server.ext
fi

# Named by its fingerprint, so the CAs of several checkouts stay trusted side by side.
trusted=/usr/local/share/ca-certificates/obvilio-standin-$(openssl x509 -noout -fingerprint -sha1 -in ca.crt | tr -dc 'A-F0-9' | cut -c1-16).crt
[ -f "$trusted" ] || { cp ca.crt "$trusted" && update-ca-certificates; }

[ -z "$(tail -c1 /etc/hosts)" ] || echo >> /etc/hosts
for h in "${hosts[@]}"; do
  grep -qE "^[^#]*[[:space:]]${h//./\\.}([[:space:]]|$)" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts
done
echo "setup done: certs in $certs, CA trusted, ${#hosts[@]} hosts mapped"
