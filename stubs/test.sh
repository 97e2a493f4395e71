#!/bin/bash
# Runs all the tests against the test build: the stand-ins of stubs/ on 127.0.0.1, the Windows
# programs of stubs/bin on PATH, kernel32's DeleteFile preloaded, Xvfb for the forms.
set -eu
stubs="$(cd "$(dirname "$0")" && pwd)"
export JALNOZO_ROOT="${JALNOZO_ROOT:-$(mktemp -d /tmp/jalnozo-test.XXXX)}" MONO_IOMAP=all PATH="$stubs/bin:$PATH"
export JALNOZO_STUBS_LOG="$JALNOZO_ROOT/stubs.log"
gcc -shared -fPIC -O2 -o "$stubs/bin/libkernel32.so" "$stubs/kernel32.c"
python3 "$stubs/tordeno.py" >"$JALNOZO_ROOT/tordeno.log" 2>&1 & tordeno=$!
bash "$stubs/update-server.sh" >"$JALNOZO_ROOT/updates.log" 2>&1 & updates=$!
Xvfb :97 -screen 0 1280x900x24 >/dev/null 2>&1 & xvfb=$!
trap 'kill $tordeno $updates $xvfb 2>/dev/null' EXIT
export DISPLAY=:97
sleep 2
dotnet build "$stubs/../tests" -c Test
LD_PRELOAD="$stubs/bin/libkernel32.so" dotnet test "$stubs/../tests" -c Test --no-build
