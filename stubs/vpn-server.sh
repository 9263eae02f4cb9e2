#!/usr/bin/env bash
# Stand-in for the vendor's VPN servers: Debian's OpenVPN as a server, one over UDP and one over
# TCP on port 1194 of each address in stubs/servers.json (all in 127.0.0.0/8), accepting the users
# of stubs/users.txt (see vpnserver/verify.sh). It pushes no routes and no name servers.
# Usage: bash stubs/vpn-server.sh start|stop   (as root; needs /dev/net/tun)
set -e
here="$(cd "$(dirname "$0")" && pwd)"
run=/tmp/vpn-server-stand-in
# Whatever ran before, started by this script, is stopped first.
pkill -f 'openvpn --daemon vpn-127\.' || true
while pgrep -f 'openvpn --daemon vpn-127\.' >/dev/null; do sleep 0.2; done
rm -rf "$run"
[ "$1" = stop ] && exit 0
mkdir -p "$run"
n=0
for ip in $(grep -o '"IP": *"127\.[0-9.]*"' "$here/servers.json" | grep -o '127\.[0-9.]*'); do
  for proto in udp tcp-server; do
    name="$ip-${proto%-server}"
    openvpn --daemon "vpn-$name" --writepid "$run/$name.pid" --log "$run/$name.log" \
      --local "$ip" --port 1194 --proto "$proto" --dev "tunsrv$n" --dev-type tun --topology subnet \
      --server 10.213.$n.0 255.255.255.0 --ca "$here/vpnserver/ca.crt" --cert "$here/vpnserver/server.crt" \
      --key "$here/vpnserver/server.key" --dh none --verify-client-cert none --username-as-common-name \
      --script-security 2 --auth-user-pass-verify "$here/vpnserver/verify.sh" via-file --keepalive 10 60 --verb 3
    n=$((n + 1))
  done
done
echo "VPN server stand-in: $n instances, logs in $run"
