#!/usr/bin/env bash
# Builds everything and runs every test: the xunit tests, then the actor manager's own tests (net48)
# under Mono on a virtual X display, with the real bot beside the manager as ndbot2.exe.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build NdTools.slnx
dotnet test NdTools.slnx --no-build
out=tests/ActorManager/bin/Debug/net48
dotnet build NdBot -o "$out"
cp "$out/ndbot2" "$out/ndbot2.exe"
xvfb-run -a mono "$out/ActorManagerTests.exe" stubs/GameServer/bin/Debug/net10.0/GameServer.dll stubs/GameServer/world.txt
