#!/bin/sh
# Stand-in for the vendor's VPN account check: OpenVPN's auth-user-pass-verify script. Accepts a
# user of stubs/users.txt whose password is HashUtil.HashString(password, lower-cased e-mail).
users="$(dirname "$0")/../users.txt"
user=$(sed -n 1p "$1"); pass=$(sed -n 2p "$1")
grep -v '^#' "$users" | while read -r email password; do
  lower=$(printf '%s' "$email" | tr 'A-Z' 'a-z')
  hash=$(printf '%s%s' "$password" "$lower" | openssl dgst -sha512 -binary | base64 -w0)
  [ "$user" = "$email" ] && [ "$pass" = "$hash" ] && exit 10
done
[ $? -eq 10 ]
