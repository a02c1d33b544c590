#!/usr/bin/env bash
# Starts the actor manager under Mono: builds it and the bot, puts the real bot beside it as ndbot2.exe
# with data/lump.dat, and puts the Explorer stand-in on PATH. Needs an X display.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
out=$top/006_NDBotWindowsActorManager/bin/Debug/net48
dotnet build "$top/006_NDBotWindowsActorManager"
dotnet build "$top/005_NdBot" -o "$out"
cp "$out/ndbot2" "$out/ndbot2.exe"
mkdir -p "$out/data" && cp "$top/data/lump.dat" "$out/data/"
cd "$out"
PATH="$top/stubs/explorer:$PATH" exec mono ActorManager.exe
