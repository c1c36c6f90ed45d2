#!/usr/bin/env bash
# Starts the calendar here: prepares the machine, starts the stand-in servers in the background,
# runs the program under Mono (with the user32 stand-in) on the desktop in DISPLAY, and stops the
# servers once no copy of the program (or its update helper) is left running.
# Options after the command go to stubs/microsoft/server.py, e.g. --events my-events.json.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
bash "$root/stubs/microsoft/setup.sh"
python3 "$root/stubs/microsoft/server.py" --quiet "$@" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
# The program follows the system language; a machine with none set gets its users' Polish.
case "${LANG:-C}" in C|C.*|POSIX) export LANG=pl_PL.UTF-8 ;; esac
export LD_LIBRARY_PATH="$root/stubs/user32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" MONO_IOMAP=all
mono "$root/src/bin/Release/net48/KalendarzOutlook.exe" || true
while pgrep -f 'KalendarzOutlook.exe|updater.exe' >/dev/null; do sleep 2; done
