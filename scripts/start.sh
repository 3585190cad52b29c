#!/bin/bash
# Starts everything: the replacements of the outside services, then the web apps; prints the URLs.
# Usage: start.sh [stop]
set -e
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
export MONO_IOMAP=all
if [ "$1" = "stop" ]; then "$ROOT/scripts/web.sh" stop; "$ROOT/scripts/services.sh" stop; exit 0; fi
"$ROOT/scripts/install.sh"
"$ROOT/scripts/build.sh"
"$ROOT/scripts/services.sh" start
"$ROOT/scripts/sso-apps.sh"
"$ROOT/scripts/web.sh" start
