#!/usr/bin/env bash
# Prepares this machine for the calendar and its stand-ins (run as root by start.sh, test.sh and
# .ci/run): installs what is missing, builds the user32 stand-in and the program, makes a local CA
# and a certificate for the three server names, trusts the CA for Mono and Node, and points the
# names at 127.0.0.1.
set -euo pipefail
root=$(cd "$(dirname "$0")/../.." && pwd)
need=()
for pair in mono:mono-complete cert-sync:ca-certificates-mono Xvfb:xvfb gcc:gcc node:nodejs python3:python3 openssl:openssl pgrep:procps; do
  command -v "${pair%%:*}" >/dev/null || need+=("${pair#*:}")
done
[ -e /usr/lib/mono/4.5/mscorlib.dll ] || need+=(mono-complete)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
gcc -shared -fPIC -O2 -o "$root/stubs/user32/libuser32.dll.so" "$root/stubs/user32/user32.c"
certs="$root/stubs/microsoft/certs"
if [ ! -f "$certs/server.pem" ]; then
  mkdir -p "$certs"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Kalendarz stand-in CA" \
    -keyout "$certs/ca.key" -out "$certs/ca.pem" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=login.microsoftonline.com" \
    -keyout "$certs/server.key" -out "$certs/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:login.microsoftonline.com,DNS:graph.microsoft.com,DNS:updates.example\n' > "$certs/san.ext"
  openssl x509 -req -in "$certs/server.csr" -CA "$certs/ca.pem" -CAkey "$certs/ca.key" -CAcreateserial \
    -days 3650 -extfile "$certs/san.ext" -out "$certs/server.crt" 2>/dev/null
  cat "$certs/server.crt" "$certs/server.key" > "$certs/server.pem"
fi
if ! cmp -s "$certs/ca.pem" /usr/local/share/ca-certificates/kalendarz-stand-in.crt; then
  cp "$certs/ca.pem" /usr/local/share/ca-certificates/kalendarz-stand-in.crt
  update-ca-certificates >/dev/null 2>&1
  # Mono's own store: its update hook misses a CA that replaces one of the same name.
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || true
fi
grep -q "updates.example" /etc/hosts || echo "127.0.0.1 login.microsoftonline.com graph.microsoft.com updates.example" >> /etc/hosts
dotnet build "$root/src/KalendarzOutlook.csproj" -c Release -nologo -v:q -clp:ErrorsOnly
