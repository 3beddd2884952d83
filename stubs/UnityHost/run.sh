#!/bin/bash
# Runs 003's mod (TorleVia) through the game stand-in: lays out a game folder in RUN_DIR and starts the host.
# Usage: run.sh [RUN_DIR] [CLASS_LIST]   (CLASS_LIST "" supplies none). Build first: dotnet build GameVault.slnx
set -eo pipefail
here=$(cd "$(dirname "$0")" && pwd); bin=$here/bin
run=${1:-$bin/run}; list=${2-$here/evlatia_classnames.txt}
mkdir -p "$run/Game_Data/Managed" "$run/MonoBleedingEdge/EmbedRuntime" "$run/MonoBleedingEdge/etc/mono" "$run/Mods/TorleVia" "$run/persistent"
cp "$bin/Assembly-CSharp.dll" "$run/Game_Data/Managed/"
cp "$bin/TorleVia.dll" "$run/Mods/TorleVia/"
rm -f "$run/Mods/TorleVia/evlatia_classnames.txt" "$run/persistent/offsets_dump.txt"
[ -z "$list" ] || cp "$list" "$run/Mods/TorleVia/evlatia_classnames.txt"
# The mod's candidate path <dataPath>/../MonoBleedingEdge/EmbedRuntime/libmonobdwgc-2.0.dylib is the Mono the host runs.
ln -sf "$(realpath "$(pkg-config --variable=libdir monosgen-2)")/libmonosgen-2.0.so" "$run/MonoBleedingEdge/EmbedRuntime/libmonobdwgc-2.0.dylib"
echo '<configuration><dllmap dll="libc.dylib" target="libc.so.6"/></configuration>' > "$run/MonoBleedingEdge/etc/mono/config"
"$bin/gamehost" "$run/Game_Data" "$run/persistent" "$run/MonoBleedingEdge/etc/mono/config" "$run/Mods/TorleVia/TorleVia.dll" | tee "$run/Player.log"
