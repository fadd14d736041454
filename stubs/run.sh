#!/bin/bash
# One command for a local run: build, start the pilot stand-in (relay on http://127.0.0.1:$RELAY_PORT,
# publisher on https://<label>.trycloudflare.com:443) and start SAN Desktop against them.
# Usage: stubs/run.sh [--no-invite]   (--no-invite: leave SAN_OBSERVER_INVITE_* unset, so the invite dialog shows)
set -euo pipefail
cd "$(dirname "$0")/.."
out=$PWD/stubs/out desk=$PWD/src/bin/Release/net48 port=${RELAY_PORT:-8780}
dpkg -s mono-complete ca-certificates-mono >/dev/null 2>&1 || apt-get install -y mono-complete ca-certificates-mono
stubs/build.sh
dotnet build src -c Release -nologo -v q
cp "$out"/san-layer1/san-layer1.exe* "$desk"/ && cp -n "$out"/san-layer1/*.dll "$desk"/
[ ! -f "$out/libcrypt32.so" ] || cp "$out/libcrypt32.so" "$desk"/
# A local CA (made once, trusted machine-wide; Mono follows via ca-certificates-mono) signs the publisher's certificate.
# Its label in the subject and file name keeps checkouts on one machine from replacing each other's CA in Mono's store.
tls=$out/tls; mkdir -p "$tls"
[ -f "$tls/label" ] || echo "san-pilot-$(openssl rand -hex 4)" > "$tls/label"
label=$(cat "$tls/label") && host=$label.trycloudflare.com
if [ ! -f "$tls/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=SAN pilot local CA $label" -keyout "$tls/ca.key" -out "$tls/ca.pem" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=$host" -keyout "$tls/key.pem" -out "$tls/cert.csr" 2>/dev/null
  openssl x509 -req -in "$tls/cert.csr" -CA "$tls/ca.pem" -CAkey "$tls/ca.key" -CAcreateserial -days 365 \
    -extfile <(echo "subjectAltName=DNS:$host") -out "$tls/cert.pem" 2>/dev/null
  cp "$tls/ca.pem" "/usr/local/share/ca-certificates/$label-local-ca.crt" && update-ca-certificates >/dev/null 2>&1
fi
grep -q " $host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
invite=$(openssl rand -hex 32)
PILOT_INVITE=$invite dotnet "$out/pilot/pilot.dll" --state "$out/pilot-state" --relay-port "$port" \
  --cert "$tls/cert.pem" --key "$tls/key.pem" > "$out/pilot.log" 2>&1 &
pilot=$!; trap 'kill $pilot 2>/dev/null || true' EXIT
until curl -sf -H "Authorization: Bearer $invite" "http://127.0.0.1:$port/testnet/v1/status" >/dev/null; do
  kill -0 $pilot 2>/dev/null || { cat "$out/pilot.log"; exit 1; }; sleep 0.5
done
url=https://$host/observer/v1/manifest
mono "$desk/san-layer1.exe" node observer bundle --genesis "$out/pilot-state/genesis.json" --manifest-url "$url" --out "$desk/observer" >/dev/null
echo "Testnet relay: http://127.0.0.1:$port  invite code: $invite"
echo "Observer publisher: $url"
[ "${1:-}" = --no-invite ] || export SAN_OBSERVER_INVITE_URL=$url SAN_OBSERVER_INVITE_TOKEN=$invite
cd "$desk" && mono SanDesktop.exe
