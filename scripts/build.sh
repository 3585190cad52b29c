#!/bin/bash
# Builds every part in Engage.sln (net48, run on Mono).
set -e
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
dotnet build "$ROOT/Engage.sln" --nologo -v q -clp:ErrorsOnly
