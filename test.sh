#!/usr/bin/env bash
# Builds everything (the programs, the stand-ins and the native libraries) and runs all tests under
# Mono inside Xvfb, with the registry and HOME in a temporary folder.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build Program.sln -c Debug

runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
scratch=$(mktemp -d)
mkdir -p "$scratch/home"
# -noappdomain: Mono can hang aborting the threads of an AppDomain the runner unloads.
status=0
MONO_REGISTRY_PATH="$scratch/registry" HOME="$scratch/home" \
    xvfb-run -a mono "$runner" tests/Program.Tests/bin/Debug/net48/Program.Tests.dll -noshadow -noappdomain -xml "$scratch/results.xml" || status=$?

count() { grep -o "$1=\"[0-9]*\"" "$scratch/results.xml" | head -n 1 | tr -dc '0-9'; }
echo "$(count passed) passed, $(count failed) failed"
exit $status
