#!/usr/bin/env bash
# Runs the DanmakuProxy example against the stand-ins: starts stubs/LiveServer (room servers and
# cloud), runs the example on Douyu room sample_room for 25 s while typing a few room events into
# the room server, then stops the server. Arguments, if any, go to the example instead
# (platform room seconds).
set -euo pipefail
cd "$(dirname "$0")/../.."
dotnet build -v q -nologo stubs/LiveServer >/dev/null
dotnet build -v q -nologo examples/DanmakuProxyExample >/dev/null
fifo=$(mktemp -u); mkfifo "$fifo"
dotnet stubs/LiveServer/bin/Debug/net10.0/LiveServer.dll < "$fifo" > /dev/null &
server=$!
exec 3> "$fifo"
trap 'exec 3>&-; kill $server 2>/dev/null; rm -f "$fifo"' EXIT
sleep 2
export CALABASH_CLOUD_HOST=http://127.0.0.1:19842
args=("$@"); [ ${#args[@]} -gt 0 ] || args=(Douyu sample_room 25)
examples/DanmakuProxyExample/bin/Debug/net10.0/DanmakuProxyExample "${args[@]}" &
example=$!
sleep 10
for line in "chat sample_room 1002 hello" "gift sample_room 1001 rocket 2" "follow sample_room 1002" \
    "join sample_room 1001" "notice sample_room welcome" "prop sample_room UserCount 1234" \
    "prop sample_room FansNum 56" "prop sample_room Hot 789"; do
  echo "$line" >&3; sleep 0.5
done
wait $example
