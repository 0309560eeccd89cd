#!/usr/bin/env bash
# Starts TeldaNor on this machine: the stand-in server of stubs/cloud on 127.0.0.1, the three
# TELDANOR_* addresses pointed at it, stubs/docker first on PATH (and stubs/browser when there is
# no xdg-open), and the program under Xvfb when no display is set (Debian's xvfb, installed here
# when it is missing).
set -euo pipefail
cd "$(dirname "$0")"
port=${TELDANOR_STUB_PORT:-5080}

if [[ -z ${DISPLAY:-} ]] && ! command -v xvfb-run >/dev/null; then
    apt-get update -qq && apt-get install -y -qq xvfb
fi

dotnet build stubs/cloud -v quiet -nologo >/dev/null
dotnet stubs/cloud/bin/Debug/net10.0/TeldaNor.CloudStub.dll "$port" &
stub=$!
trap 'kill $stub' EXIT

export TELDANOR_CLOUD_URL=http://127.0.0.1:$port
export TELDANOR_GOOGLE_AUTH_URL=$TELDANOR_CLOUD_URL/google/authorize
export TELDANOR_UPDATES_URL=$TELDANOR_CLOUD_URL/updates
export PATH=$PWD/stubs/docker:$PATH
# With no browser here, Google sign-in's page is fetched by the stand-in browser.
command -v xdg-open >/dev/null || export PATH=$PWD/stubs/browser:$PATH

if [[ -n ${DISPLAY:-} ]]; then
    dotnet run --project src/TeldaNor.Desktop
else
    xvfb-run -a -s "-screen 0 1400x900x24" dotnet run --project src/TeldaNor.Desktop
fi
