#!/usr/bin/env bash
# Installs every Debian package that building, running and testing the project need.
set -e
export DEBIAN_FRONTEND=noninteractive
pkgs="mono-complete libgdiplus xvfb xauth openvpn openssl python3 gcc libc6-dev libsqlite3-0 procps"
missing=""
for p in $pkgs; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
  apt-get update
  apt-get install -y --no-install-recommends $missing
fi
