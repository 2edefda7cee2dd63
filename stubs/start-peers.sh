#!/bin/bash
# Starts ObdeLor's outside peers in the background on fixed loopback ports, each writing under
# <baseFolder>: worklist (wlmscpfs, port 11112, called AE title WORKLIST, database in worklist/),
# C-STORE (storescp, port 11113, files in store/), HL7 (stubs/HL7Listener, port 2575, hl7/),
# mail (stubs/MailServer, port 2525, mail/). Logs are <name>.log and the pids are in peers.pid
# there; stop them with: kill $(cat <baseFolder>/peers.pid)
# Usage: start-peers.sh <baseFolder> [worklistPort storePort hl7Port mailPort]   (other ports than the above)
# (the mail server needs stubs/MailServer/setup-ca.sh and npm ci first)
set -e
[ -n "$1" ] || { echo "usage: $0 <baseFolder> [worklistPort storePort hl7Port mailPort]" >&2; exit 2; }
pw=${2:-11112} ps=${3:-11113} ph=${4:-2575} pm=${5:-2525}
s=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$1/store" && b=$(cd "$1" && pwd)
"$s/dcmtk/start-worklist.sh" $pw "$b/worklist" > "$b/worklist.log" 2>&1 & echo $! > "$b/peers.pid"
storescp -od "$b/store" $ps > "$b/store.log" 2>&1 & echo $! >> "$b/peers.pid"
node "$s/HL7Listener/hl7listener.js" $ph "$b/hl7" > "$b/hl7.log" 2>&1 & echo $! >> "$b/peers.pid"
node "$s/MailServer/mailserver.js" $pm "$b/mail" > "$b/mail.log" 2>&1 & echo $! >> "$b/peers.pid"
for port in $pw $ps $ph $pm; do
  for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
done
