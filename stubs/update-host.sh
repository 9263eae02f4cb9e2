#!/usr/bin/env bash
# Lets this machine reach the web-services stand-in under the update host's name for a run: makes
# a certificate for that name (its own CA, trusted by Mono through cert-sync) and maps the name to
# 127.0.0.1 in /etc/hosts. "remove" takes the mapping out again. Run as root.
# Then: python3 stubs/webservices.py --https-port 443 --cert /tmp/update-host-stand-in/host.crt --key /tmp/update-host-stand-in/host.key
set -e
host=updates.example
dir=/tmp/update-host-stand-in
if [ "$1" = remove ]; then
  sed -i "/ $host\$/d" /etc/hosts
  exit 0
fi
mkdir -p "$dir"
if [ ! -f "$dir/host.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -keyout "$dir/ca.key" -out "$dir/ca.crt" -days 3650 \
    -subj "/CN=Update host stand-in CA" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -keyout "$dir/host.key" -out "$dir/host.csr" -subj "/CN=$host" 2>/dev/null
  printf 'subjectAltName=DNS:%s\nextendedKeyUsage=serverAuth\n' "$host" > "$dir/ext"
  openssl x509 -req -in "$dir/host.csr" -CA "$dir/ca.crt" -CAkey "$dir/ca.key" -CAcreateserial \
    -out "$dir/host.crt" -days 3650 -extfile "$dir/ext" 2>/dev/null
fi
cert-sync --quiet "$dir/ca.crt"
grep -q " $host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
echo "$host -> 127.0.0.1, certificate in $dir"
