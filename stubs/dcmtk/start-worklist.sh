#!/bin/sh
# Stand-in worklist server: DCMTK's wlmscpfs (Debian) serving the worklist entries of
# tests/data/worklist/*.dump, made into .wl files with dump2dcm.
# Usage: start-worklist.sh <port> <folder> [calledAET]   (runs in the foreground; end it by its pid)
set -e
port=$1; db=$2; aet=${3:-WORKLIST}
[ -n "$port" ] && [ -n "$db" ] || { echo "usage: $0 <port> <folder> [calledAET]" >&2; exit 2; }
src=$(cd "$(dirname "$0")/../../tests/data/worklist" && pwd)
mkdir -p "$db/$aet"
touch "$db/$aet/lockfile"
for f in "$src"/*.dump; do
  dump2dcm -q -g --write-xfer-little "$f" "$db/$aet/$(basename "$f" .dump).wl"
done
exec wlmscpfs -dfp "$db" "$port"
