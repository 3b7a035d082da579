#!/bin/sh
# Stands in for an IPP/IPPS printer device: runs Debian's ippeveprinter (cups-ipp-utils) on a loopback port and keeps
# every document it receives in the spool folder (<job-id>-<job-name>.<ps|pdf>). The port answers IPP (http); with "tls"
# it also answers IPPS (https) on the same port, with a self-signed certificate and key made in <spooldir>/ssl.
# A document sent as application/octet-stream is accepted only when ippeveprinter recognises it (PostScript, PDF).
# Usage: ipp-printer.sh <port> <spooldir> [tls]
set -e
port=$1
spooldir=$2
if [ -z "$port" ] || [ -z "$spooldir" ]; then
    echo "usage: $0 <port> <spooldir> [tls]" >&2
    exit 2
fi
mkdir -p "$spooldir"
spooldir=$(cd "$spooldir" && pwd)
here=$(cd "$(dirname "$0")" && pwd)

keychain=""
if [ "$3" = "tls" ]; then
    mkdir -p "$spooldir/ssl"
    keychain="-K $spooldir/ssl"
fi

# ippeveprinter needs a D-Bus system bus for its DNS-SD client even when advertising is off: give it a private one.
dbus_info=$(dbus-daemon --session --fork --print-address=1 --print-pid=1 --address=unix:tmpdir=/tmp)
DBUS_SYSTEM_BUS_ADDRESS=$(echo "$dbus_info" | sed -n 1p)
dbus_pid=$(echo "$dbus_info" | sed -n 2p)
export DBUS_SYSTEM_BUS_ADDRESS

ippeveprinter -r off -k -d "$spooldir" -p "$port" -n localhost $keychain \
    -c "$here/ipp-count-pages.sh" -D file:///dev/null \
    -f application/octet-stream,application/postscript,application/pdf \
    "TestPrinter-$port" &
printer_pid=$!

trap 'kill $printer_pid 2>/dev/null; wait $printer_pid; kill $dbus_pid 2>/dev/null' EXIT
trap 'exit 143' INT TERM
wait $printer_pid
