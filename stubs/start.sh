#!/usr/bin/env bash
# Builds the launcher and the stand-ins, lays out run/published (the stand-in update server's
# folder: the news, the guard and the game client) and run/client (the game client and a
# system/Option.ini), starts the stand-in login and update servers, and runs the launcher against
# them. Extra arguments go to the launcher; the servers stop when it closes, and after a
# self-update when the restarted launcher closes.
set -e
cd "$(dirname "$0")/.."
port=${PORT:-8080}
dotnet build -c Release -v q stubs/StandIn.csproj >/dev/null
dotnet build -c Release -v q src/AlroTo.csproj >/dev/null
standin=stubs/bin/Release/net48/StandIn.exe
mkdir -p run/published/system run/published/protection run/client/system
cp stubs/published/* run/published/
cp $standin run/published/system/L2.exe
cp $standin run/published/protection/AlroToGuard.exe
[ -f run/client/system/L2.exe ] || cp $standin run/client/system/L2.exe
[ -f run/client/system/Option.ini ] || printf '[Video]\r\nGamePlayViewportX=1024\r\nGamePlayViewportY=768\r\nStartupFullScreen=True\r\n' > run/client/system/Option.ini
python3 stubs/login-server.py & login=$!
bash stubs/update-server.sh run/published "$port" & update=$!
trap 'kill $login $update' EXIT
sleep 1
mono "${LAUNCHER:-src/bin/Release/net48/AlroTo.exe}" --server=127.0.0.1 --update-url=http://127.0.0.1:$port/ --client=run/client "$@"
while pgrep -f -- "--update-url=http://127.0.0.1:$port/" >/dev/null; do sleep 1; done
