#!/usr/bin/env bash
# Stand-in for the update server, which cannot be had here: serves FILE as
# /filetool/raw/main/EnAndDeCryptFIles.exe on 127.0.0.1 (python3's http.server does the serving).
# Use: stubs/update-server.sh FILE [PORT]   (PORT defaults to 8000)
set -eu
root=$(mktemp -d)
trap 'rm -rf "$root"' EXIT
mkdir -p "$root/filetool/raw/main"
cp "$1" "$root/filetool/raw/main/EnAndDeCryptFIles.exe"
python3 -m http.server "${2:-8000}" --bind 127.0.0.1 --directory "$root"
