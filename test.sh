#!/usr/bin/env bash
# Installs what is missing, builds, starts the SQL Server stand-in and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
./install.sh
rm -rf run/sqldata && mkdir -p run
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll --data run/sqldata \
  --init passport=002_LorvoRiaAPI/sql/passport.sql --init passport=001_NorvoNixAPI/sql/site.sql \
  --init passport=tests/apps.sql > run/sqlserver.log 2>&1 &
trap 'kill $! 2>/dev/null' EXIT
for i in $(seq 100); do grep -q listening run/sqlserver.log && break; sleep 0.2; done
dotnet test --no-build
