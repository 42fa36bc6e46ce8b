#!/bin/bash
# Starts the installer as its user does, from its output folder, against the host's stand-ins: the
# SQL Server stand-in on 127.0.0.1 with ION_Network and ION_Data, a stand-in install folder with
# SetupLogs, the product's registry key with its DeviceInfo subkey, the PMLProductInfo stand-in's
# settings, MONO_IOMAP=all and a display (Xvfb when there is none). Each piece is made only when
# absent, so a later start sees what an earlier one left.
# STANDIN_HOME (default ~/.device-installer-standin) holds the install folder and the databases;
# SQL_STANDIN_PORT (default 14330), PML_PRODUCT_VERSION (5.6), PML_SERVICE_PACK (2) and PML_REG_KEY
# may be set beforehand.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
home=${STANDIN_HOME:-$HOME/.device-installer-standin}
port=${SQL_STANDIN_PORT:-14330}
bin=$root/ValreNex.DeviceInstaller/bin/Debug/net48
server=$root/stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll
[ -f "$bin/ValreNex.DeviceInstaller.exe" ] && [ -f "$server" ] || dotnet build "$root/DeviceInstaller.slnx"

mkdir -p "$home/install/SetupLogs" "$home/install/system/bin" "$home/install/user"
if ! (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
    SQL_STANDIN_PORT=$port SQL_STANDIN_DATA=$home/databases nohup dotnet "$server" >"$home/sqlserver.log" 2>&1 &
    until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.2; done
fi

export PML_LOCATION=$home/install PML_SYSTEM=$home/install/system PML_USER=$home/install/user
export PML_PRODUCT_VERSION=${PML_PRODUCT_VERSION:-5.6} PML_SERVICE_PACK=${PML_SERVICE_PACK:-2}
export PML_REG_KEY=${PML_REG_KEY:-'SOFTWARE\PowerMonitoring\Product'}
export PML_NOM_CONNECTION="Provider=SQLOLEDB.1;Data Source=127.0.0.1,$port;Initial Catalog=ION_Network;User ID=sa;Password=standin"
export PML_ION_CONNECTION="Provider=SQLOLEDB.1;Data Source=127.0.0.1,$port;Initial Catalog=ION_Data;User ID=sa;Password=standin"
export MONO_IOMAP=all
# The key that the product makes when it is installed (CreateSubKey opens one that is there).
csharp -e 'Microsoft.Win32.Registry.LocalMachine.CreateSubKey(System.Environment.GetEnvironmentVariable("PML_REG_KEY") + "\\DeviceInfo").Close();'

cd "$bin"
if [ -n "$DISPLAY" ]; then exec mono ValreNex.DeviceInstaller.exe; fi
exec xvfb-run -a mono ValreNex.DeviceInstaller.exe
