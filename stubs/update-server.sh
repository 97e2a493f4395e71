#!/bin/bash
# Stand-in for the update server under BuildInfo.UpdateUrl of the test build
# (http://127.0.0.1:18081/release/): serves version.txt and JalnoZo.exe from the folder $1/release
# (default $JALNOZO_ROOT/updates/release), on 127.0.0.1 only. Query strings are ignored.
dir="${1:-${JALNOZO_ROOT:-/tmp}/updates}"
mkdir -p "$dir/release"
exec python3 -m http.server 18081 --bind 127.0.0.1 --directory "$dir"
