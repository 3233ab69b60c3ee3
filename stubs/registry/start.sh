#!/usr/bin/env bash
# Starts the stand-in for the registry server (registry.py) in the foreground.
# Once per state folder it makes a self-signed certificate for "localhost" (openssl); each start
# it makes sure Debian's trust store (/usr/local/share/ca-certificates, update-ca-certificates) and
# Mono's (cert-sync) hold that certificate, because the client has no certificate callback.
# Run as root (the trust stores are system-wide).
#
#   stubs/registry/start.sh --user U --password P [--port 8443] [--apps DIR] [--state DIR]
#                           [--uploads DIR] [--no-trust]
#
# Options default to REGISTRY_PORT, REGISTRY_USER, REGISTRY_PASSWORD, REGISTRY_APPS,
# REGISTRY_STATE, REGISTRY_UPLOADS, then to 8443, <here>/apps, <here>/state, <state>/uploads.
# The client's registry URL is then https://localhost:PORT/formidable/registry/rpc.php.
set -euo pipefail

HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
PORT="${REGISTRY_PORT:-8443}"
USER_NAME="${REGISTRY_USER:-}"
PASSWORD="${REGISTRY_PASSWORD:-}"
APPS="${REGISTRY_APPS:-$HERE/apps}"
STATE="${REGISTRY_STATE:-$HERE/state}"
UPLOADS="${REGISTRY_UPLOADS:-}"
TRUST=1

usage() { sed -n '2,14p' "$0" | sed 's/^# \{0,1\}//'; }
while [ $# -gt 0 ]; do
  case "$1" in
    --port) PORT="$2"; shift 2 ;;
    --user) USER_NAME="$2"; shift 2 ;;
    --password) PASSWORD="$2"; shift 2 ;;
    --apps) APPS="$2"; shift 2 ;;
    --state) STATE="$2"; shift 2 ;;
    --uploads) UPLOADS="$2"; shift 2 ;;
    --no-trust) TRUST=0; shift ;;
    -h|--help) usage; exit 0 ;;
    *) echo "start.sh: unknown option $1" >&2; usage >&2; exit 2 ;;
  esac
done
if [ -z "$USER_NAME" ] || [ -z "$PASSWORD" ]; then
  echo "start.sh: give --user and --password (or REGISTRY_USER and REGISTRY_PASSWORD)" >&2
  exit 2
fi
UPLOADS="${UPLOADS:-$STATE/uploads}"

command -v openssl >/dev/null || { echo "start.sh: openssl is missing (apt-get install -y openssl)" >&2; exit 1; }

TLS="$STATE/tls"
CERT="$TLS/registry.crt"
KEY="$TLS/registry.key"
mkdir -p "$TLS"
if [ ! -s "$CERT" ] || [ ! -s "$KEY" ]; then
  echo "start.sh: making a self-signed certificate for localhost in $TLS" >&2
  # A subject of its own (OU): Mono's store files certificates by subject hash, and a second
  # certificate under an earlier one's subject would not be found.
  umask 077
  openssl req -x509 -newkey rsa:2048 -sha256 -nodes -days 3650 \
    -subj "/CN=localhost/O=Lantaria registry stand-in/OU=$(date +%s%N)" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
    -addext "basicConstraints=critical,CA:TRUE" \
    -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" \
    -addext "extendedKeyUsage=serverAuth" \
    -keyout "$KEY" -out "$CERT" 2>/dev/null
  umask 022
  chmod 644 "$CERT"
fi

if [ "$TRUST" = 1 ]; then
  # One trusted copy per certificate (its fingerprint in the name), so another state folder's
  # certificate is trusted beside it rather than replacing it.
  FP="$(openssl x509 -in "$CERT" -noout -fingerprint -sha256 | sed 's/.*=//; s/://g' | cut -c1-16)"
  TRUSTED="/usr/local/share/ca-certificates/lantaria-registry-stub-$FP.crt"
  if [ ! -f "$TRUSTED" ]; then
    if [ "$(id -u)" != 0 ]; then
      echo "start.sh: not root, so the certificate is not put into the trust stores" >&2
    else
      echo "start.sh: trusting $CERT (Debian and Mono trust stores)" >&2
      mkdir -p /usr/local/share/ca-certificates
      cp "$CERT" "$TRUSTED"
      update-ca-certificates >/dev/null 2>&1 || { echo "start.sh: update-ca-certificates failed" >&2; exit 1; }
      if command -v cert-sync >/dev/null; then
        cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null
      else
        echo "start.sh: cert-sync not found (mono-devel), Mono will not trust the registry" >&2
      fi
    fi
  fi
fi

# The credentials go through the environment, not the command line that ps shows.
export REGISTRY_USER="$USER_NAME" REGISTRY_PASSWORD="$PASSWORD"
exec python3 "$HERE/registry.py" --port "$PORT" --apps "$APPS" --state "$STATE" --uploads "$UPLOADS" \
  --cert "$CERT" --key "$KEY"
