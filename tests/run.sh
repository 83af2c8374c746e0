#!/usr/bin/env bash
# Builds and runs every test. Starts Azurite's table service (Azure Table storage for the usage and error
# tracking) on 127.0.0.1:10002 when none is running there, and stops it again at the end.
set -euo pipefail
cd "$(dirname "$0")/.."
up() { (exec 3<>/dev/tcp/127.0.0.1/10002) 2>/dev/null; }
azurite=""
if ! up; then
  azurite-table --tableHost 127.0.0.1 --tablePort 10002 --inMemoryPersistence >/tmp/azurite-table.log 2>&1 &
  azurite=$!
  for _ in $(seq 100); do up && break; sleep 0.2; done
fi
trap '[ -z "$azurite" ] || kill "$azurite"' EXIT
dotnet test tests/SharePointCrudLibrary.Tests.csproj
