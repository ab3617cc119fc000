#!/usr/bin/env bash
# Starts SolraLix.exe as on a Windows host: under Xvfb and Mono, with the stand-ins of stubs/
# answering from the sample host file, and the environment a Windows host would give.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
cd "$root"
dotnet build SolraLix.slnx -c Release -nologo -v q >/dev/null
app=$root/SolraLix/bin/Release/net48
export WINDIR=$root/out/windir COMPUTERNAME=${COMPUTERNAME:-SRV01} USERDOMAIN=${USERDOMAIN:-CORP} USERNAME=${USERNAME:-admin} USERDNSDOMAIN=${USERDNSDOMAIN:-corp.example} MONO_IOMAP=all
export SOLRALIX_HOST=${SOLRALIX_HOST:-$root/stubs/host.xml}
mkdir -p "$WINDIR/TEMP/SI"
# The sample settings: stubs/my.ini as my.ini, read with UseMyINI on.
cp stubs/my.ini "$app/my.ini"
sed -i 's|<add key="UseMyINI" value="false" />|<add key="UseMyINI" value="true" />|' "$app/SolraLix.exe.config"
# Mono's own registry (HKLM lives under MONO_REGISTRY_PATH), laid anew from the host file's <registry>.
export MONO_REGISTRY_PATH=$root/out/registry
rm -rf "$MONO_REGISTRY_PATH"
mcs -r:System.Xml.Linq -out:"$root/out/SeedRegistry.exe" stubs/SeedRegistry.cs
mono "$root/out/SeedRegistry.exe" "$SOLRALIX_HOST"
# The inventory server stand-in (stubs/InventoryServer) on a free loopback port: it writes login.dat
# next to SolraLix.exe and keeps what it receives in out/received/ (its log: server.log there).
# SOLRALIX_LOGIN_PASSWORD puts another password into login.dat, which the server then refuses.
received=$root/out/received server=$root/stubs/InventoryServer/bin/Release/net48/InventoryServer.exe
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
key=$(openssl rand -hex 12)
rm -rf "$received" && mkdir -p "$received"
mono "$server" --write-login "$app/login.dat" --key "${SOLRALIX_LOGIN_PASSWORD:-$key}" --client "$COMPUTERNAME" --url "http://127.0.0.1:$port/"
mono "$server" --port "$port" --key "$key" --client "$COMPUTERNAME" --folder "$received" >>"$received/server.log" 2>&1 &
server_pid=$!
trap 'kill $server_pid 2>/dev/null' EXIT
for _ in $(seq 100); do grep -q "listening on http://127.0.0.1:$port/" "$received/server.log" && break; sleep 0.2; done
set +e
# Windows' machine name and DNS domain: Mono reads the host and domain name, so SolraLix runs with
# its own (a UTS namespace) named COMPUTERNAME in USERDNSDOMAIN.
# The Xvfb display gets a system tray (Debian's trayer) for the tray icon and its balloons.
unshare --uts sh -c 'hostname "$COMPUTERNAME" && domainname "$USERDNSDOMAIN" && exec "$@"' sh \
  xvfb-run -a sh -c '(trayer --edge top --align right --widthtype pixel --width 100 --height 24 >/dev/null 2>&1 &) && sleep 0.5 && exec "$@"' sh \
  mono "$app/SolraLix.exe" "$@"
rc=$?
kill $server_pid 2>/dev/null
echo "The inventory server stand-in kept what it received in $received/ (log: $received/server.log)"
echo "SolraLix exited with $rc; inventory written to $WINDIR/TEMP/SI/$COMPUTERNAME.xml"
exit $rc
