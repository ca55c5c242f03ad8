#!/usr/bin/env bash
# Stand-in della fonte firme di ClamAV (i server di aggiornamento non sono raggiungibili qui).
# Scrive il freshclam.conf di questa macchina nella cartella clamav dell'agent: freshclam
# aggiorna davvero, offline, dal piccolo database ixvelor-test.hdb (il file di test EICAR).
set -eu
here=$(cd "$(dirname "$0")" && pwd)
dir=/usr/share/BrideMex/Shield/clamav   # CommonApplicationData su Linux
mkdir -p "$dir"
cat > "$dir/freshclam.conf" <<CONF
DatabaseCustomURL file://$here/ixvelor-test.hdb
ExcludeDatabase main
ExcludeDatabase daily
ExcludeDatabase bytecode
DatabaseOwner root
DatabaseMirror database.clamav.net
CONF
