#!/usr/bin/env bash
# Builds everything; `./build.sh test` also runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null; then
    apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete
fi
dotnet build BRADETO.sln -nologo -v q
if [ "${1:-}" = "test" ]; then
    runner="$(find ~/.nuget/packages/xunit.runner.console -name xunit.console.exe -path '*net472*' | head -1)"
    timeout 900 mono "$runner" tests/BRADETO.Tests/bin/Debug/BRADETO.Tests.dll -parallel none -noshadow
fi
