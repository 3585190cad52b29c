#!/bin/bash
# Starts the MongoDB stand-in (stubs/MongoServer) on 127.0.0.1:27017 in the background.
# Usage: run.sh [stop]
set -e
ROOT="$(cd "$(dirname "$0")/../.." && pwd)"
RUN="$ROOT/.run"
BIN="$RUN/bin/MongoServer"
PID="$RUN/mongoserver.pid"
LOG="$RUN/mongoserver.log"
PORT=27017
mkdir -p "$RUN"

running() { [ -f "$PID" ] && kill -0 "$(cat "$PID")" 2>/dev/null; }

if [ "$1" = "stop" ]; then
  if running; then kill "$(cat "$PID")"; echo "MongoServer stopped"; fi
  rm -f "$PID"
  exit 0
fi

if running; then echo "MongoServer already running (pid $(cat "$PID"))"; exit 0; fi

SRC="$ROOT/stubs/MongoServer"
if [ ! -f "$BIN/MongoServer.dll" ] || [ -n "$(find "$SRC" -maxdepth 1 \( -name '*.cs' -o -name '*.csproj' \) -newer "$BIN/MongoServer.dll")" ]; then
  dotnet build "$SRC/MongoServer.csproj" -c Release -o "$BIN" --nologo -v q
fi

nohup dotnet "$BIN/MongoServer.dll" "$PORT" >"$LOG" 2>&1 &
echo $! >"$PID"
for i in $(seq 1 100); do
  if (echo >/dev/tcp/127.0.0.1/"$PORT") 2>/dev/null; then echo "MongoServer listening on 127.0.0.1:$PORT"; exit 0; fi
  if ! running; then echo "MongoServer failed to start, see $LOG" >&2; rm -f "$PID"; exit 1; fi
  sleep 0.2
done
echo "MongoServer did not open port $PORT, see $LOG" >&2
exit 1
