#!/bin/bash
# Starts ZaldaLin here in one go: builds it, starts the stand-in server for the outside sites
# (stubs/web) on ZL_PORT or a free port, points the program at it and runs it under Xvfb. The
# arguments go to the program (`stubs/start.sh --selftest DIR`); its exit code is the program's.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build -nologo -v q ZaldaLin.csproj
dotnet build -nologo -v q stubs/web/WebStub.csproj

tmp=$(mktemp -d)
server=
trap '[ -n "$server" ] && kill $server 2>/dev/null; rm -rf "$tmp"' EXIT
# The engine's four pieces: the right sizes, other bytes.
for p in kbm-clip-image-1.bin:88934143 kbm-clip-text-1.bin:60916262 kbm-clip-vocab-1.bin:2103304 kbm-clip-bpe-1.bin:1356917; do
  truncate -s "${p#*:}" "$tmp/${p%%:*}"
done

port=${ZL_PORT:-}
if [ -z "$port" ]; then
  # The first port from 8765 that nothing answers on.
  for port in $(seq 8765 8965); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null || break; done
fi
dotnet stubs/web/bin/Debug/net10.0/WebStub.dll --port "$port" --downloads "$tmp" --parent $$ >"$tmp/server.log" 2>&1 &
server=$!
until grep -q '^listening' "$tmp/server.log"; do
  kill -0 $server 2>/dev/null || { cat "$tmp/server.log" >&2; exit 1; }
  sleep 0.2
done

export KBM_WEB_BASE=http://127.0.0.1:$port/web/ KBM_ENGINE_BASE=http://127.0.0.1:$port/engine/
set +e
xvfb-run -a -s "-screen 0 1400x900x24" mono bin/Debug/net48/ZaldaLin.exe "$@"
