#!/bin/bash
# Builds everything and runs every test.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build stubs/BdoApi
dotnet build stubs/KsefApi
dotnet build src/KspKSeFClient
results=$(mktemp)
for project in tests/BDOService.Tests tests/KsefClient20.Tests tests/KspKSeFClient.Tests; do
    dotnet test "$project" | tee -a "$results"
done
grep -E '^(Passed|Failed)!' "$results" | sed -E 's/.*Failed: +([0-9]+), Passed: +([0-9]+).*/\1 \2/' \
    | awk '{ failed += $1; passed += $2 } END { print passed " passed, " failed " failed" }'
