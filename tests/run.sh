#!/usr/bin/env bash
# The test command: installs Mono and Xvfb from Debian when they are missing, builds the launcher,
# the stand-ins and the tests, and runs the tests under Mono on a virtual display, with the
# launcher's preference folder, Mono's registry and the temporary files in a scratch folder.
set -e
cd "$(dirname "$0")/.."
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete xvfb
fi
dotnet build -c Release tests/AlroTo.Tests.csproj
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
scratch=$(mktemp -d)
trap 'rm -rf "$scratch"' EXIT
HOME=$scratch TMPDIR=$scratch XDG_DATA_HOME=$scratch/data timeout 600 xvfb-run -a mono "$runner" tests/bin/Release/net48/AlroTo.Tests.dll -noappdomain
