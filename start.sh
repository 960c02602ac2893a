#!/bin/bash
# Starts the launcher on this machine: builds it, lays out a game folder (IxriVo.exe from the build,
# the game stand-in as system/l2.exe), serves <folder> with the update-server stand-in on 7790 (the
# launcher's default UpdateUrl), runs the launcher with the cmd.exe stand-in first on PATH, and
# stops the server when the launcher exits.   Usage: ./start.sh <folder> [game folder, ./game]
set -e
here=$(cd "$(dirname "$0")" && pwd)
served=$(realpath "$1")
game=$(realpath -m "${2:-$here/game}")
dotnet build "$here/tests" -nologo -v q
mkdir -p "$game/system"
cp "$here/src/bin/Debug/net48/IxriVo.exe" "$game/"
cp "$here/stubs/game/l2.exe" "$game/system/"
mono "$here/stubs/UpdateServer/bin/Debug/net48/UpdateServer.exe" "$served" 7790 &
trap "kill $!" EXIT
until (exec 3<>/dev/tcp/127.0.0.1/7790) 2>/dev/null; do sleep 0.2; done
cd "$game"
PATH="$here/stubs/bin:$PATH" mono IxriVo.exe
