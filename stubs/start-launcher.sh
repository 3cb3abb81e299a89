#!/usr/bin/env bash
# Starts CodexLink here on the stand-ins of stubs/: the relay, update API and Store link stand-in (127.0.0.2:18080),
# powershell.exe on PATH, the stand-in Codex package registered, and Xvfb when no display is set.
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
host=${CODEXLINK_RELAY_HOST:-127.0.0.2}
port=${CODEXLINK_RELAY_PORT:-18080}
export PATH="$root/stubs/bin:$HOME/.dotnet/tools:$PATH"
export CODEXLINK_UPDATE_API_URL=${CODEXLINK_UPDATE_API_URL:-http://$host:$port/release/latest}
export CODEXLINK_STORE_API_URL=${CODEXLINK_STORE_API_URL:-http://$host:$port/api/GetFiles}
dotnet build "$root/CodexLauncher.csproj" -nologo -v q
powershell.exe -NoProfile -Command "Add-AppxPackage -Path '$root/stubs/codex-desktop'"
if ! curl -fs "http://$host:$port/release/latest" > /dev/null; then
  python3 "$root/stubs/relay_server.py" --host "$host" --port "$port" --release-tag "${CODEXLINK_RELEASE_TAG:-v1.7}" &
  trap 'kill $!' EXIT
  sleep 1
fi
if [ -z "${DISPLAY:-}" ]; then
  xvfb-run -a -s "-screen 0 1280x900x24" mono "$root/bin/Debug/net48/CodexLauncher.exe"
else
  mono "$root/bin/Debug/net48/CodexLauncher.exe"
fi
