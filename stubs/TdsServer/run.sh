#!/bin/bash
# Stand-in for SQL Server: starts a private PostgreSQL cluster (data in .run/pg, port 55432, socket in .run/pgrun),
# (re)creates the databases from db/*.sql (db/engage.sql -> database "engage", ...), builds the TDS server
# (stubs/TdsServer) and starts it in the background on 127.0.0.1:1433 (pid .run/tdsserver.pid, log .run/tdsserver.log).
# Usage: run.sh          start (does nothing while the TDS server runs)
#        run.sh reload   recreate the databases from db/*.sql now
#        run.sh stop     stop the TDS server and the cluster
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/../.." && pwd)"
RUN="$ROOT/.run"
PORT=1433
PGPORT=55432
PID="$RUN/tdsserver.pid"
LOG="$RUN/tdsserver.log"
BIN="$RUN/bin/TdsServer"
SRC="$ROOT/stubs/TdsServer"
mkdir -p "$RUN"
cd /   # paths below are absolute; the postgres user may not be able to enter the caller's directory

PGBIN="$(ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -1)"
if [ ! -x "$PGBIN/postgres" ]; then echo "PostgreSQL is not installed (apt-get install postgresql)" >&2; exit 1; fi

# PostgreSQL will not run as root: then the cluster belongs to the postgres user. If that user cannot reach .run
# (a clone under /root), the cluster lives under /tmp and .run/pg links to it.
AS=()
DATA="$RUN/pg"
PGRUN="$RUN/pgrun"
if [ "$(id -u)" = 0 ]; then
  AS=(runuser -u postgres --)
  if ! "${AS[@]}" test -x "$RUN"; then
    ALT="/tmp/tds-pg-$(echo "$ROOT" | md5sum | cut -c1-8)"
    mkdir -p "$ALT"
    chmod 755 "$ALT"
    [ -L "$DATA" ] || [ ! -e "$DATA" ] && ln -sfn "$ALT/pg" "$DATA"
    DATA="$ALT/pg"
    PGRUN="$ALT/pgrun"
  fi
fi
export PGOPTIONS="-c client_min_messages=warning"
PSQL=("$PGBIN/psql" -h 127.0.0.1 -p "$PGPORT" -U postgres -X -q -v ON_ERROR_STOP=1)

running() { [ -f "$PID" ] && kill -0 "$(cat "$PID")" 2>/dev/null; }
pg_running() { "$PGBIN/pg_isready" -q -h 127.0.0.1 -p "$PGPORT"; }

if [ "${1:-}" = stop ]; then
  if running; then kill "$(cat "$PID")"; echo "TDS server stopped"; fi
  rm -f "$PID"
  if [ -f "$DATA/postmaster.pid" ]; then "${AS[@]}" "$PGBIN/pg_ctl" -D "$DATA" -m fast -w stop >/dev/null && echo "PostgreSQL stopped"; fi
  exit 0
fi

if [ "${1:-}" != reload ] && running; then echo "TDS server already running (pid $(cat "$PID"))"; exit 0; fi

# The cluster
mkdir -p "$DATA" "$PGRUN"
if [ ${#AS[@]} -gt 0 ]; then chown postgres "$DATA" "$PGRUN"; chmod 700 "$DATA"; fi
if [ ! -f "$DATA/PG_VERSION" ]; then
  "${AS[@]}" "$PGBIN/initdb" -D "$DATA" -U postgres --auth=trust -E UTF8 --locale=C.UTF-8 >/dev/null
fi
if ! pg_running; then
  "${AS[@]}" "$PGBIN/pg_ctl" -D "$DATA" -l "$PGRUN/postgres.log" -w \
    -o "-p $PGPORT -k $PGRUN -c listen_addresses=127.0.0.1" start >/dev/null
fi

# The databases, fresh from db/*.sql
for f in "$ROOT"/db/*.sql; do
  [ -f "$f" ] || continue
  name="$(basename "$f" .sql | tr '[:upper:]' '[:lower:]')"
  "${PSQL[@]}" -d postgres -c "DROP DATABASE IF EXISTS \"$name\" WITH (FORCE)" -c "CREATE DATABASE \"$name\""
  "${PSQL[@]}" -d "$name" -f "$f" >/dev/null
  echo "database $name loaded from db/$(basename "$f")"
done
if [ "${1:-}" = reload ] && running; then exit 0; fi

# The TDS server
if [ ! -f "$BIN/TdsServer.dll" ] || [ -n "$(find "$SRC" -maxdepth 1 \( -name '*.cs' -o -name '*.csproj' \) -newer "$BIN/TdsServer.dll")" ]; then
  dotnet build "$SRC/TdsServer.csproj" -c Release -o "$BIN" --nologo -v q >/dev/null
fi
nohup dotnet "$BIN/TdsServer.dll" "$PORT" 127.0.0.1 "$PGPORT" >"$LOG" 2>&1 &
echo $! >"$PID"
for _ in $(seq 1 100); do
  if (exec 3<>/dev/tcp/127.0.0.1/"$PORT") 2>/dev/null; then echo "TDS server listening on 127.0.0.1:$PORT (PostgreSQL on $PGPORT)"; exit 0; fi
  if ! running; then break; fi
  sleep 0.2
done
echo "TDS server did not start, see $LOG" >&2
cat "$LOG" >&2
exit 1
