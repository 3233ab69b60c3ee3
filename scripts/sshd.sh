#!/usr/bin/env bash
# Starts Debian's OpenSSH server (installed by scripts/install.sh) on 127.0.0.1 for the SCP step,
# with password logins allowed, and makes a throwaway local user with that password (created when
# missing, its password set each time). No systemd here: sshd runs from its own configuration in
# STATE (/run/sshd-pp), goes into the background and logs to STATE/sshd-PORT.log. Prints its pid
# (kill it to stop it); when one started here already runs on that port, prints that one's pid.
# Run as root.
#
#   scripts/sshd.sh [--port 2222] [--user scpuser] [--password secret]
set -e
port=2222 user=scpuser password=secret state=${SSHD_STATE:-/run/sshd-pp}
while [ $# -gt 0 ]; do
  case "$1" in
    --port) port=$2; shift 2 ;;
    --user) user=$2; shift 2 ;;
    --password) password=$2; shift 2 ;;
    *) echo "usage: $0 [--port P] [--user U] [--password P]" >&2; exit 2 ;;
  esac
done
[ -x /usr/sbin/sshd ] || { echo "sshd.sh: /usr/sbin/sshd is missing (scripts/install.sh)" >&2; exit 1; }
id "$user" >/dev/null 2>&1 || useradd -m -s /bin/bash "$user"
echo "$user:$password" | chpasswd
pidfile=$state/sshd-$port.pid
if [ -f "$pidfile" ] && [ "$(cat /proc/"$(cat "$pidfile")"/comm 2>/dev/null)" = sshd ]; then
  cat "$pidfile"; exit 0
fi
mkdir -p "$state" /run/sshd
ssh-keygen -A >/dev/null
cat >"$state/sshd-$port.conf" <<CONF
Port $port
ListenAddress 127.0.0.1
PidFile $pidfile
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
PermitRootLogin no
Subsystem sftp internal-sftp
CONF
rm -f "$pidfile"
# The daemon must not hold the caller's output open (a caller reading it to the end would wait).
/usr/sbin/sshd -f "$state/sshd-$port.conf" -E "$state/sshd-$port.log" </dev/null >/dev/null 2>&1 ||
  { echo "sshd.sh: sshd did not start (see $state/sshd-$port.log)" >&2; exit 1; }
for _ in $(seq 50); do [ -s "$pidfile" ] && break; sleep 0.1; done
[ -s "$pidfile" ] || { echo "sshd.sh: sshd wrote no pid (see $state/sshd-$port.log)" >&2; exit 1; }
cat "$pidfile"
