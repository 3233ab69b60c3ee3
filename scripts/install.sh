#!/usr/bin/env bash
# Installs what the build, the tests and the programs need (Debian): Mono, Xvfb, libgdiplus,
# Ghostscript, gcc. Run as root (or through sudo).
set -e
export DEBIAN_FRONTEND=noninteractive
SUDO=""; [ "$(id -u)" = 0 ] || SUDO=sudo
$SUDO apt-get update -qq
$SUDO apt-get install -y -qq --no-install-recommends \
  mono-complete mono-devel xvfb xauth libgdiplus ghostscript gcc libc6-dev ca-certificates openssl python3 >/dev/null
