#!/usr/bin/env bash
# Stand-in for the Okta sign-in service: makes a local CA and a server certificate for 127.0.0.1, has the system and
# Mono trust the CA, builds the server and starts it in the background on https://127.0.0.1:8443.
# Usage: run.sh [stop]   (runtime files under .run/okta, pid in .run/okta.pid, log in .run/okta.log)
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/../.." && pwd)"
RUN="$ROOT/.run"
DIR="$RUN/okta"
PID="$RUN/okta.pid"
LOG="$RUN/okta.log"
BIN="$RUN/bin/OktaServer"
SRC="$ROOT/stubs/OktaServer"
SYSTEM_CA=/usr/local/share/ca-certificates/local-okta-stand-in.crt

running() { [ -f "$PID" ] && kill -0 "$(cat "$PID")" 2>/dev/null; }

if [ "${1:-}" = stop ]; then
    if running; then kill "$(cat "$PID")"; fi
    rm -f "$PID"
    exit 0
fi

mkdir -p "$DIR"
chmod 700 "$DIR"
# Each CA made here has a subject of its own: Mono finds an issuer by its subject, and an older stand-in CA
# left in its store must not shadow this one.
if [ ! -f "$DIR/server.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Local Okta stand-in CA $(date +%s%N)" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
        -keyout "$DIR/ca.key" -out "$DIR/ca.crt" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=127.0.0.1" -keyout "$DIR/server.key" -out "$DIR/server.csr" 2>/dev/null
    # DNS:127.0.0.1 as well: Mono matches the host name of an https://127.0.0.1 address against DNS names only.
    printf '%s\n' "subjectAltName=IP:127.0.0.1,DNS:127.0.0.1,DNS:localhost" "basicConstraints=CA:FALSE" \
        "keyUsage=critical,digitalSignature,keyEncipherment" "extendedKeyUsage=serverAuth" > "$DIR/server.ext"
    openssl x509 -req -days 825 -in "$DIR/server.csr" -CA "$DIR/ca.crt" -CAkey "$DIR/ca.key" -CAcreateserial \
        -extfile "$DIR/server.ext" -out "$DIR/server.crt" 2>/dev/null
    chmod 600 "$DIR/ca.key" "$DIR/server.key"
fi

# Trust the CA: the system store (OpenSSL, curl, .NET) and Mono's store (HttpWebRequest, HttpClient under Mono).
if ! cmp -s "$DIR/ca.crt" "$SYSTEM_CA"; then
    cp "$DIR/ca.crt" "$SYSTEM_CA"
    update-ca-certificates >/dev/null 2>&1
fi
if command -v cert-sync >/dev/null && ! cmp -s "$DIR/ca.crt" "$DIR/mono-trusted.crt"; then
    cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
    cp "$DIR/ca.crt" "$DIR/mono-trusted.crt"
fi

if running; then
    echo "Okta stand-in already running (pid $(cat "$PID"))"
    exit 0
fi

if [ ! -f "$BIN/OktaServer.dll" ] || [ -n "$(find "$SRC" -maxdepth 1 -newer "$BIN/OktaServer.dll" \( -name '*.cs' -o -name '*.csproj' \))" ]; then
    dotnet build "$SRC/OktaServer.csproj" -c Release -o "$BIN" -nologo -v q >/dev/null
fi

if (exec 3<>/dev/tcp/127.0.0.1/8443) 2>/dev/null; then
    echo "Port 8443 is taken by another process" >&2
    exit 1
fi
nohup dotnet "$BIN/OktaServer.dll" "$SRC/users.json" "$DIR" >"$LOG" 2>&1 &
echo $! >"$PID"
for _ in $(seq 1 60); do
    if (exec 3<>/dev/tcp/127.0.0.1/8443) 2>/dev/null; then
        echo "Okta stand-in running on https://127.0.0.1:8443/oauth2/default (pid $(cat "$PID"))"
        exit 0
    fi
    if ! running; then break; fi
    sleep 0.5
done
echo "Okta stand-in did not start; see $LOG" >&2
cat "$LOG" >&2
exit 1
