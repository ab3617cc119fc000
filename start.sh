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
# Mono's own registry (HKLM lives under MONO_REGISTRY_PATH), laid anew from the host file's <registry>.
export MONO_REGISTRY_PATH=$root/out/registry
rm -rf "$MONO_REGISTRY_PATH"
mcs -r:System.Xml.Linq -out:"$root/out/SeedRegistry.exe" stubs/SeedRegistry.cs
mono "$root/out/SeedRegistry.exe" "$SOLRALIX_HOST"
set +e
xvfb-run -a mono "$app/SolraLix.exe" "$@"
rc=$?
echo "SolraLix exited with $rc; inventory written to $WINDIR/TEMP/SI/$COMPUTERNAME.xml"
exit $rc
