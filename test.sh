#!/usr/bin/env bash
# Builds both programs, the stand-ins and the tests, then runs every test under Mono.
set -eu
cd "$(dirname "$0")"
dotnet build tabuladx.slnx
packages=${NUGET_PACKAGES:-$HOME/.nuget/packages}
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/tabuladx.Tests.dll
