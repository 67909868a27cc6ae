#!/usr/bin/env bash
# Stand-in for the update server: writes the folder's files.txt with sha256sum (every file but
# files.txt and the news), then serves the folder with python3's http.server on 127.0.0.1.
# Usage: update-server.sh FOLDER PORT
set -e
cd "$1"
find . -type f ! -name files.txt ! -name 'news.*' | sed 's|^\./||' | sort | xargs -r -d '\n' sha256sum > files.txt
exec python3 -m http.server --bind 127.0.0.1 "$2"
