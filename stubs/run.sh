#!/bin/bash
# Starts the test build here: Xvfb (when there is no DISPLAY), the TORDENO and update-server
# stand-ins on 127.0.0.1, the Windows programs of stubs/bin on PATH, kernel32's DeleteFile
# preloaded, and then JalnoZo under Mono with JALNOZO_ROOT as its scratch root.
#   bash stubs/run.sh                      the downloaded copy: Setup (install)
#   bash stubs/run.sh installed /show      the installed copy, with its arguments
stubs="$(cd "$(dirname "$0")" && pwd)"
export JALNOZO_ROOT="${JALNOZO_ROOT:-/tmp/jalnozo}" MONO_IOMAP=all PATH="$stubs/bin:$PATH"
mkdir -p "$JALNOZO_ROOT"
[ -f "$stubs/bin/libkernel32.so" ] || gcc -shared -fPIC -O2 -o "$stubs/bin/libkernel32.so" "$stubs/kernel32.c"
export LD_PRELOAD="$stubs/bin/libkernel32.so"
if [ -z "$DISPLAY" ]; then
  export DISPLAY=:99
  pgrep -f "Xvfb :99" >/dev/null || { Xvfb :99 -screen 0 1280x900x24 >/dev/null 2>&1 & sleep 1; }
fi
pgrep -f "tordeno.py" >/dev/null || { python3 "$stubs/tordeno.py" >>"$JALNOZO_ROOT/tordeno.log" 2>&1 & }
pgrep -f "http.server 18081" >/dev/null || { bash "$stubs/update-server.sh" >>"$JALNOZO_ROOT/updates.log" 2>&1 & }
sleep 1
exe="$stubs/../src/bin/Test/net48/JalnoZo.exe"
[ "$1" = installed ] && { shift; exe="$JALNOZO_ROOT/Programs/JalnoZo TEST/JalnoZo.exe"; }
exec mono "$exe" "$@"
