#!/usr/bin/env bash
# Builds the plug-in, the stand-ins and the tests, then runs the tests under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/FENROTOR.AcDbMgd.Tests.csproj -nologo -v q
mkdir -p /tmp/acdb
runner=$(ls -d "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net472)/xunit.console.exe
timeout 1200 xvfb-run -a env MONO_IOMAP=all TMPDIR='/tmp/acdb\' mono "$runner" tests/bin/Debug/FENROTOR.AcDbMgd.Tests.dll -parallel none "$@"
