#!/bin/sh
# Builds the stand-ins into the folder given (beside SteamWebProxy.exe): mihomo.exe, ProxiFyre/ProxiFyre.exe, steam/steam.exe.
set -e
out=${1:?usage: stubs/build.sh OUTDIR}; here=$(dirname "$0")
mkdir -p "$out/ProxiFyre" "$out/steam"
mcs -nologo -out:"$out/mihomo.exe" "$here/mihomo.cs"
mcs -nologo -out:"$out/ProxiFyre/ProxiFyre.exe" "$here/ProxiFyre.cs"
cc -o "$out/steam/steam.exe" "$here/steam.c"
