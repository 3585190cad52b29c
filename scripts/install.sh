#!/bin/bash
# Installs what the build, the replacements and the web host need (Debian packages), once.
set -e
PKGS="mono-complete mono-devel nginx-light mono-fastcgi-server4 postgresql openssl ca-certificates"
missing=""
for p in $PKGS; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
# RuleParser compiles rule sets with a reference to "System.Linq.dll"; Mono keeps that facade
# under Facades/, where its C# compiler does not look.
MONO_LIB=/usr/lib/mono/4.5
[ -e "$MONO_LIB/System.Linq.dll" ] || ln -s Facades/System.Linq.dll "$MONO_LIB/System.Linq.dll"
