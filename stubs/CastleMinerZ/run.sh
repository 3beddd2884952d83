#!/bin/bash
# Runs the CastleMiner Z mods (001_ModLoaderExt, 006_CMZESP) through the game and ModLoader stand-in:
# lays out a game folder in RUN_DIR, starts the game there and prints the mod log.
# Usage: run.sh [RUN_DIR] [KEYS held on frame 3, default LeftControl,LeftShift,R]. Build first: dotnet build GameVault.slnx
set -eo pipefail
root=$(cd "$(dirname "$0")/../.." && pwd); out=bin/Debug/net48
run=${1:-$root/stubs/CastleMinerZ/bin/run}; keys=${2-LeftControl,LeftShift,R}
mkdir -p "$run/!Mods/ModLoaderExt"
rm -rf "$run/!Mods/Logs"
cp -r "$root/stubs/CastleMinerZ/$out/." "$run/"
cp "$root/001_ModLoaderExt/$out/"{ModLoaderExt.dll,0Harmony.dll} "$run/!Mods/ModLoaderExt/"
cp "$root/006_CMZESP/$out/CMZESP.dll" "$run/!Mods/"
cd "$run" && mono CastleMinerZ.exe "$run" "$keys"
cat "$run/!Mods/Logs/ModLoader.log"
