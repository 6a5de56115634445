#!/usr/bin/env bash
# Builds every project and runs all tests under Mono; ends with "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Program.sln -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
mkdir -p run
status=0
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/Program.Tests/bin/Debug/net48/Program.Tests.dll -noshadow -xml run/tests.xml || status=$?
python3 - <<'PY'
import xml.etree.ElementTree as ET
a = ET.parse("run/tests.xml").getroot().find("assembly")
print(f"{a.get('passed')} passed, {int(a.get('failed')) + int(a.get('errors', 0))} failed")
PY
exit $status
