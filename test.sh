#!/usr/bin/env bash
# Builds everything and runs the tests against Azurite, the local stand-in for Azure Blob Storage.
set -euo pipefail
cd "$(dirname "$0")"
[ -d node_modules ] || npm ci
node_modules/.bin/azurite-blob --blobHost 127.0.0.1 --blobPort 10000 --inMemoryPersistence --disableTelemetry --silent &
azurite=$!
trap 'kill "$azurite"' EXIT
for _ in $(seq 60); do
    (exec 3<>/dev/tcp/127.0.0.1/10000) 2>/dev/null && break
    sleep 1
done
dotnet test "$@"
