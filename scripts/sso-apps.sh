#!/bin/bash
# Makes the RSA key containers of the apps that sign SSO calls (Mono machine key store; BaseApp opens them
# with UseExistingKey) if missing, and registers their public keys with the SSO replacement (stubs/SsoServer).
# Run after the replacements and before the web apps start. Public keys are kept in .run/sso/<appId>.xml.
set -e
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
SSO="$ROOT/stubs/SsoServer/run.sh"
mkdir -p "$ROOT/.run/sso"
# app id (the BaseApp subclass's Id)  site folder (its web.config names the KeyContainer)
while read -r app dir; do
  container="$(sed -n 's/.*key="KeyContainer" *value="\([^"]*\)".*/\1/p' "$ROOT/$dir/web.config")"
  "$SSO" export-key "$container" "$ROOT/.run/sso/$app.xml"
  "$SSO" register "$app" "$ROOT/.run/sso/$app.xml" >/dev/null || { echo "could not register $app with the SSO replacement" >&2; exit 1; }
  echo "SSO application $app registered (key container $container)"
done <<EOF
EngageAdminUI PromptAdmin.UI
SubscriberService GuestProfileService
EOF
