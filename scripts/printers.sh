#!/usr/bin/env bash
# Starts the print system CUPS when it is not running (no systemd here: /usr/sbin/cupsd) and adds
# two printer queues that write what they print, byte for byte, to files in /var/spool/printed
# (PRINTED_DIR overrides): OfficeLaser -> OfficeLaser.prn, Plotter -> Plotter.prn. Prints the queue
# names. Run as root after scripts/install.sh, which installs CUPS and allows file devices.
# cupsd opens a queue's file itself (as root, mode 0600) and replaces it with each job. CUPS never
# writes a job of a queue without a PPD (a raw queue) to a file device, so each queue gets a small
# PPD whose one filter, CUPS's own gziptoany, passes raw jobs (lp -o raw) and PostScript through.
set -e
dir=${PRINTED_DIR:-/var/spool/printed}
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
running() { lpstat -r 2>/dev/null | grep -qx 'scheduler is running'; }
if ! running; then
  # The daemon must not hold the caller's output open (a caller reading it to the end would wait).
  /usr/sbin/cupsd </dev/null >"$tmp/cupsd.out" 2>&1 || { cat "$tmp/cupsd.out" >&2; exit 1; }
  for _ in $(seq 50); do running && break; sleep 0.2; done
  running || { echo "printers.sh: cupsd did not start (see /var/log/cups/error_log)" >&2; exit 1; }
fi
mkdir -p "$dir"
ppd=$tmp/printed.ppd
cat >"$ppd" <<'PPD'
*PPD-Adobe: "4.3"
*FormatVersion: "4.3"
*FileVersion: "1.0"
*LanguageVersion: English
*LanguageEncoding: ISOLatin1
*PCFileName: "PRINTED.PPD"
*Manufacturer: "Generic"
*Product: "(Printed file)"
*ModelName: "Printed file"
*ShortNickName: "Printed file"
*NickName: "Printed file"
*PSVersion: "(3010.000) 0"
*cupsFilter: "application/vnd.cups-raw 0 gziptoany"
*cupsFilter: "application/postscript 0 gziptoany"
*OpenUI *PageSize: PickOne
*DefaultPageSize: A4
*PageSize A4/A4: ""
*CloseUI: *PageSize
PPD
for name in OfficeLaser Plotter; do
  opts=$(lpoptions -p "$name" 2>/dev/null || true)
  if [[ $opts != *"device-uri=file://$dir/$name.prn "* || $opts != *"printer-make-and-model='Printed file'"* ||
        $opts != *"printer-is-accepting-jobs=true"* || $opts == *"printer-state=5"* ]]; then
    out=$(lpadmin -p "$name" -E -v "file://$dir/$name.prn" -P "$ppd" 2>&1) || { echo "$out" >&2; exit 1; }
  fi
  echo "$name"
done
