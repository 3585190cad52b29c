#!/bin/bash
# One command for CI and developers: install, build, start the replacements the tests use, run all tests.
set -e
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
export MONO_IOMAP=all
"$ROOT/scripts/install.sh"
"$ROOT/scripts/build.sh"
"$ROOT/scripts/services.sh" start
"$ROOT/scripts/sso-apps.sh"
# The sites the tests browse; GuestProfileService's address stays free for the PromptService tests, which
# serve it themselves behind the licence check.
"$ROOT/scripts/web.sh" start PromptAdminUI Engage
dotnet test "$ROOT/tests/Tests.csproj" --nologo --no-build
