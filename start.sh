#!/usr/bin/env bash
# Starts SolraLix.exe as on a Windows host: under Xvfb and Mono, with the stand-ins of stubs/
# answering from the sample host file, and the environment a Windows host would give.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
cd "$root"
dotnet build SolraLix.slnx -c Release -nologo -v q >/dev/null
app=$root/001_SolraLix/bin/Release/net48
export WINDIR=$root/out/windir COMPUTERNAME=${COMPUTERNAME:-SRV01} USERDOMAIN=${USERDOMAIN:-CORP} USERNAME=${USERNAME:-admin} MONO_IOMAP=all
export SOLRALIX_HOST=${SOLRALIX_HOST:-$root/stubs/host.xml}
mkdir -p "$WINDIR/TEMP/SI"
set +e
xvfb-run -a mono "$app/SolraLix.exe" "$@"
rc=$?
echo "SolraLix exited with $rc; inventory written to $WINDIR/TEMP/SI/$COMPUTERNAME.xml"
exit $rc
