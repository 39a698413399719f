#!/usr/bin/env bash
# Installs and starts what the tests need on this machine, then builds the server and runs the tests.
set -euo pipefail
cd "$(dirname "$0")/.."
bash tests/services.sh
dotnet test tests/Setu.Server.Tests
