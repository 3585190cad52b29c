#!/usr/bin/env bash
# Stand-in for the SSO REST service (sign-in service): builds and runs the stub on http://127.0.0.1:8090.
#   run.sh                                  build if needed, start in the background, wait for the port (idempotent)
#   run.sh stop                             stop it
#   run.sh export-key <container> [outFile] public key (RSA XML) of a Mono machine-store key container as BaseApp
#                                           opens it (KeyContainer appSetting); the key pair is made if missing
#   run.sh register <appId> <publicKeyXml>  start if needed, then register (or re-key) the application
#                                           through the RegisterApplication route (POST /application)
# Data: .run/sso/sso.json (seeded from seed.json here when missing); log .run/ssoserver.log; pid .run/ssoserver.pid.
set -euo pipefail
DIR="$(cd "$(dirname "$0")" && pwd)"
ROOT="$(cd "$DIR/../.." && pwd)"
RUN="$ROOT/.run"
ART="$RUN/artifacts/SsoServer"
DLL="$ART/bin/SsoServer/release/SsoServer.dll"
PID="$RUN/ssoserver.pid"
LOG="$RUN/ssoserver.log"
PORT=8090
URL="http://127.0.0.1:$PORT"

port_open() { (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null; }
running() { [ -f "$PID" ] && kill -0 "$(cat "$PID")" 2>/dev/null; }

start() {
  if running && port_open; then
    echo "SsoServer already running on $URL (pid $(cat "$PID"))"
    return 0
  fi
  if port_open; then
    echo "port $PORT is already taken by another process" >&2
    return 1
  fi
  mkdir -p "$RUN/sso"
  if [ ! -f "$DLL" ] || [ -n "$(find "$DIR" -maxdepth 1 \( -name '*.cs' -o -name '*.csproj' \) -newer "$DLL")" ]; then
    echo "building SsoServer"
    dotnet build "$DIR/SsoServer.csproj" -c Release --artifacts-path "$ART" -nologo -v q >"$RUN/ssoserver-build.log" 2>&1 \
      || { cat "$RUN/ssoserver-build.log" >&2; return 1; }
  fi
  setsid dotnet "$DLL" "$RUN/sso/sso.json" "$DIR/seed.json" >>"$LOG" 2>&1 < /dev/null &
  echo $! > "$PID"
  for _ in $(seq 1 60); do
    if port_open; then
      echo "SsoServer running on $URL (pid $(cat "$PID"), log $LOG)"
      return 0
    fi
    if ! running; then break; fi
    sleep 0.5
  done
  echo "SsoServer did not start; see $LOG" >&2
  tail -n 20 "$LOG" >&2
  return 1
}

stop() {
  if running; then
    kill "$(cat "$PID")"
    for _ in $(seq 1 20); do running || break; sleep 0.25; done
    echo "SsoServer stopped"
  fi
  rm -f "$PID"
}

export_key() {
  local exe="$RUN/bin/export-key.exe"
  mkdir -p "$RUN/bin"
  if [ ! -f "$exe" ] || [ "$DIR/export-key.cs" -nt "$exe" ]; then
    mcs -nologo -out:"$exe" "$DIR/export-key.cs" >&2
  fi
  mono "$exe" "$@"
}

register() {
  local app="$1" file="$2" key body
  [ -f "$file" ] || { echo "no such key file: $file" >&2; return 1; }
  start >/dev/null
  key="$(tr -d '\r\n' < "$file" | sed 's/\\/\\\\/g; s/"/\\"/g')"
  body="{\"AppInfo\":{\"ApplicationId\":\"$app\",\"PublicKeyXml\":\"$key\"}}"
  local reply
  reply="$(curl -sS -X POST -H 'Content-Type: application/json' --data "$body" "$URL/application")"
  echo "$reply"
  case "$reply" in *'"Status":"Success"'*) return 0 ;; *) return 1 ;; esac
}

case "${1:-start}" in
  start) start ;;
  stop) stop ;;
  export-key) shift; [ $# -ge 1 ] || { echo "usage: $0 export-key <container> [outFile]" >&2; exit 2; }; export_key "$@" ;;
  register) shift; [ $# -eq 2 ] || { echo "usage: $0 register <appId> <publicKeyXmlFile>" >&2; exit 2; }; register "$@" ;;
  *) echo "usage: $0 [start|stop|export-key <container> [outFile]|register <appId> <publicKeyXmlFile>]" >&2; exit 2 ;;
esac
