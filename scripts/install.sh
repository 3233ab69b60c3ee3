#!/usr/bin/env bash
# Installs what the build, the tests and the programs need (Debian): Mono, Xvfb, libgdiplus,
# Ghostscript, gcc, the print system CUPS (with file devices allowed, so a queue can print to a
# file: scripts/printers.sh) and the OpenSSH server the SCP step copies to (scripts/sshd.sh starts
# it). Run as root (or through sudo).
set -e
export DEBIAN_FRONTEND=noninteractive
SUDO=""; [ "$(id -u)" = 0 ] || SUDO=sudo
$SUDO apt-get update -qq
$SUDO apt-get install -y -qq --no-install-recommends \
  mono-complete mono-devel xvfb xauth libgdiplus ghostscript gcc libc6-dev ca-certificates openssl python3 \
  cups cups-client openssh-server >/dev/null
conf=/etc/cups/cups-files.conf
if ! grep -qx 'FileDevice Yes' "$conf"; then
  echo 'FileDevice Yes' | $SUDO tee -a "$conf" >/dev/null
  # A scheduler already running reads the setting again on SIGHUP.
  pid=$(cat /run/cups/cupsd.pid 2>/dev/null || true)
  if [ -n "$pid" ] && [ "$(cat /proc/"$pid"/comm 2>/dev/null)" = cupsd ]; then $SUDO kill -HUP "$pid"; fi
fi
