#!/usr/bin/env bash
# Builds all three parts and runs every test (003's net48 tests run under Mono inside Xvfb).
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
xvfb-run -a dotnet test Suite.slnx
