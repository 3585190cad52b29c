#!/bin/bash
# Starts (or stops) the replacements of the outside services, each from its stubs/ folder.
# Usage: services.sh start|stop
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
STUBS="TdsServer MongoServer OktaServer SsoServer"
for s in $STUBS; do
  [ -x "$ROOT/stubs/$s/run.sh" ] || continue
  if [ "$1" = "stop" ]; then "$ROOT/stubs/$s/run.sh" stop; else "$ROOT/stubs/$s/run.sh" || exit 1; fi
done
