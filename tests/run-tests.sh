#!/usr/bin/env bash
# Builds and runs the tests under Mono and Xvfb, with a fresh home folder for ~/.codex, the app data and the
# registered stand-in packages, and with the stand-ins of stubs/ on PATH.
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/tests/CodexLauncher.Tests.csproj" -nologo
export PATH="$root/stubs/bin:$HOME/.dotnet/tools:$PATH" DOTNET_NOLOGO=1 DOTNET_CLI_TELEMETRY_OPTOUT=1
export CODEXLINK_UPDATE_API_URL=http://127.0.0.2:9/release/latest
HOME=$(mktemp -d)
export HOME
xvfb-run -a -s "-screen 0 1280x900x24" dotnet test "$root/tests/CodexLauncher.Tests.csproj" --no-build
