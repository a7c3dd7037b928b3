#!/bin/sh
# Builds the program, its Windows-DLL stand-ins and the tests, then runs the tests under Mono on
# a private X display (some tests build Windows Forms controls).
set -e
cd "$(dirname "$0")/.."
dotnet build tests/DesktopRain.Tests.csproj -nologo -v q
out=$PWD/tests/bin/Debug/net48
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3" -name xunit.console.exe -path '*net462*' | head -1)
export LD_LIBRARY_PATH="$PWD/src/bin/Debug/net48${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$PWD/stubs/bin:$PATH"
export DESKTOP_RAIN_DATA="$(mktemp -d)"
set +e
xvfb-run -a -s "-screen 0 1920x1080x24" mono "$runner" "$out/DesktopRain.Tests.dll" -noappdomain -parallel none -xml "$out/results.xml"
code=$?
set -e
# The plain closing line that tells how the run went.
python3 - "$out/results.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find("assembly")
print(f"{int(a.get('passed'))} passed, {int(a.get('failed')) + int(a.get('errors', 0))} failed, {int(a.get('skipped'))} skipped")
PY
exit $code
