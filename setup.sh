#!/usr/bin/env bash
# Installs what the programs and their tests need, then starts what a run needs when it isn't
# running: cupsd with the queues Office (the default) and Paused (disabled), and Xvfb on :77.
set -e
export DEBIAN_FRONTEND=noninteractive
apt-get update
apt-get install -y --no-install-recommends mono-devel libmono-system-windows-forms4.0-cil libgdiplus \
    libmono-sqlite4.0-cil cups cups-client poppler-utils sqlite3 xvfb
# The queues print to file:///dev/null, which CUPS allows only with FileDevice.
if ! grep -q '^FileDevice Yes' /etc/cups/cups-files.conf; then
    echo 'FileDevice Yes' >> /etc/cups/cups-files.conf
    pkill -x cupsd && sleep 1 || true
fi
pgrep -x cupsd >/dev/null || cupsd
for i in $(seq 50); do lpstat -r >/dev/null 2>&1 && break; sleep 0.2; done
lpadmin -p Office -E -v file:///dev/null
lpadmin -d Office
lpadmin -p Paused -E -v file:///dev/null
cupsdisable Paused
pgrep -x Xvfb >/dev/null || { Xvfb :77 -screen 0 1024x768x24 >/dev/null 2>&1 & sleep 1; }
