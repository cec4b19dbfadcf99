#!/usr/bin/env bash
# Prepares a run here, for stubs/start.sh and .ci/run: a local CA and a certificate for the stand-in
# names, the CA trusted (system and Mono), those names on 127.0.0.1 in /etc/hosts, the stand-in CDN
# content written, and the stand-in server (stubs/Server) started and waited for. Everything it makes
# goes into .stand-in/ at the repository root; the server's process id is in .stand-in/server.pid.
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
state=$repo/.stand-in
mkdir -p "$state"
cd "$state"

if [ ! -f server.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=FO3 stand-in CA" \
        -addext basicConstraints=critical,CA:TRUE -addext keyUsage=keyCertSign,cRLSign \
        -keyout ca.key -out ca.crt 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=launcher-site.example" -keyout server.key -out server.csr 2>/dev/null
    printf 'subjectAltName=DNS:launcher-site.example,DNS:*.launcher-site.example,DNS:APSEODESK172\nextendedKeyUsage=serverAuth\n' > server.ext
    openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 30 -extfile server.ext -out server.crt 2>/dev/null
fi
cp ca.crt /usr/local/share/ca-certificates/fo3-stand-in.crt
update-ca-certificates >/dev/null 2>&1
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null

grep -q 'APSEODESK172' /etc/hosts || echo '127.0.0.1 launcher-site.example cdn.launcher-site.example APSEODESK172' >> /etc/hosts

dotnet build "$repo/stubs/Fixtures" -nologo -v q >/dev/null
dotnet build "$repo/stubs/Server" -nologo -v q >/dev/null
[ -d cdn ] || dotnet "$repo/stubs/Fixtures/bin/Debug/net10.0/Fixtures.dll" cdn cdn

if [ -f server.pid ]; then kill "$(cat server.pid)" 2>/dev/null || true; sleep 1; fi
setsid nohup dotnet "$repo/stubs/Server/bin/Debug/net10.0/Server.dll" --content cdn --users "$repo/stubs/Server/users.txt" \
    --cert server.crt --key server.key > server.log 2>&1 &
echo $! > server.pid
for _ in $(seq 60); do
    curl -sf https://cdn.launcher-site.example/manifest.json >/dev/null && exit 0
    sleep 0.5
done
echo "stand-in server did not start; see .stand-in/server.log" >&2
exit 1
