#!/usr/bin/env bash
# Builds all three parts and runs every test (003's net48 tests run under Mono inside Xvfb).
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
# 003 prints its labels to CUPS' PDF printer "PDF" (Debian: cups, printer-driver-cups-pdf).
if command -v cupsd >/dev/null; then
  pgrep -x cupsd >/dev/null || cupsd
  # A scheduler just started may not answer yet.
  lpstat -v PDF >/dev/null 2>&1 || for _ in $(seq 20); do
    lpadmin -p PDF -v cups-pdf:/ -E -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd 2>/dev/null && break
    sleep 0.5
  done
fi
# Mono 6.8 refuses a pseudo-terminal as a serial port on Linux 5.13 and later (setting DTR/RTS
# gives ENOTTY where it expects EINVAL); the tests' barometer is one, so that call goes to isatty.
export MONO_CONFIG="${TMPDIR:-/tmp}/nordavik-mono.config"
sed 's|^<configuration>|&\n\t<dllmap dll="MonoPosixHelper"><dllentry dll="libc.so.6" name="set_signal" target="isatty"/></dllmap>|' \
  /etc/mono/config > "$MONO_CONFIG"
xvfb-run -a dotnet test Suite.slnx
