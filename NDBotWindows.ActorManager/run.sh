#!/usr/bin/env bash
# Starts the actor manager under Mono: builds it and the bot, puts the real bot beside it as ndbot2.exe
# with data/lump.dat, and puts the Explorer stand-in on PATH. Needs an X display.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
out=$top/NDBotWindows.ActorManager/bin/Debug/net48
dotnet build "$top/NDBotWindows.ActorManager"
dotnet build "$top/NdBot" -o "$out"
cp "$out/ndbot2" "$out/ndbot2.exe"
mkdir -p "$out/data" && cp "$top/data/lump.dat" "$out/data/"
cd "$out"
PATH="$top/stubs/explorer:$PATH" exec mono ActorManager.exe
