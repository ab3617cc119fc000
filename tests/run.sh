#!/usr/bin/env bash
# Builds every project and runs the tests under Mono and Xvfb, as the program runs.
# Ends with the line "N passed, N failed".
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
dotnet build SolraLix.slnx -c Release -nologo -v q
bin=$root/tests/SolraLix.Tests/bin/Release/net48
runner=$(ls -d "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48)/xunit.console.exe
# The environment a Windows host would give, in a folder of its own.
export WINDIR=$root/out/test-windir COMPUTERNAME=TESTHOST USERDOMAIN=TESTDOMAIN USERNAME=tester MONO_IOMAP=all
export MONO_REGISTRY_PATH=$root/out/test-registry
rm -rf "$WINDIR" "$MONO_REGISTRY_PATH" && mkdir -p "$WINDIR/TEMP/SI"
set +e
# Windows' machine name is COMPUTERNAME; Mono's Environment.MachineName is the host name, so the
# tests run with a host name of their own (a UTS namespace) that is COMPUTERNAME.
unshare --uts sh -c 'hostname "$COMPUTERNAME" && exec "$@"' sh xvfb-run -a mono "$runner" "$bin/SolraLix.Tests.dll" -noshadow -parallel none -xml "$root/out/tests.xml" "$@" </dev/null
rc=$?
set -e
python3 - "$root/out/tests.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find("assembly")
print(f"{int(a.get('passed'))} passed, {int(a.get('failed')) + int(a.get('errors', 0))} failed")
PY
exit $rc
