#!/bin/bash
# Builds everything and runs every test.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build stubs/BdoApi
dotnet build stubs/KsefApi
dotnet build 002_part/src
dotnet test tests/BDOService.Tests
dotnet test tests/KsefClient20.Tests
dotnet test tests/KspKSeFClient.Tests
