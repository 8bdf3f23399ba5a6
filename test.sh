#!/usr/bin/env bash
# Installs what is missing, builds, starts the program in the background (./start.sh) and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
./start.sh --background
trap './start.sh stop' EXIT
dotnet test --no-build
