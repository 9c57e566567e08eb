#!/usr/bin/env bash
# A stand-in for the IxriRia board (an ESP32 behind a CH340 USB UART); it is not the board.
# Run it in the folder where the viewer starts: board.sh [PORT [LOG]] (defaults: COM3, boot.log
# beside this script). It adds its CH340 to Win32_PnPEntity.txt (read by the WMI stand-in), links
# PORT to a pseudo terminal with socat, and writes LOG, each line ended with CR LF, whenever the
# port is opened and again for each line it receives from the port (the reset that uart.so sends
# at the end of the viewer's Restart pulse). Ctrl+C or kill removes its line and its link.
set -u
if [ "${1:-}" = --serve ]; then
    send() { while IFS= read -r line; do printf '%s\r\n' "$line"; done < "$2"; }
    sleep 0.3
    send "$@"
    while IFS= read -r _; do send "$@"; done
    exit 0
fi
port=${1:-COM3}
log=$(realpath "${2:-$(dirname "$0")/boot.log}")
entry="USB-SERIAL CH340 ($port)	USB\\VID_1A86&PID_7523\\5&1A86&0&${port#COM}	0	True"
[ -s Win32_PnPEntity.txt ] || printf 'Name\tPNPDeviceID\tConfigManagerErrorCode\tPresent\n' > Win32_PnPEntity.txt
printf '%s\n' "$entry" >> Win32_PnPEntity.txt
child=
cleanup() {
    grep -vxF "$entry" Win32_PnPEntity.txt > Win32_PnPEntity.txt.new
    mv Win32_PnPEntity.txt.new Win32_PnPEntity.txt
    rm -f "$port"
    [ -z "$child" ] || kill "$child" 2>/dev/null
}
trap cleanup EXIT
trap 'exit 0' INT TERM
# Each socat serves one opening of the port: it waits for the viewer, and ends when the port closes.
while :; do
    socat PTY,link="$port",raw,echo=0,wait-slave EXEC:"bash $(realpath "$0") --serve $log" &
    child=$!
    wait "$child"
    child=
    sleep 0.2
done
