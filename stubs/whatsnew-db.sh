#!/usr/bin/env bash
# Stand-in for the legacy What's New MySQL database: Debian's MariaDB on 127.0.0.1:3306 (a scratch
# server under stubs/out/ when none answers there), with the database and read-only user that the
# WhatsNew.* settings of src/App.config name, db/whatsnew.sql, and a few sample rows.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
data="$here/out/mariadb"
sock="$data/sock"
setting() {
  python3 -c 'import sys, xml.etree.ElementTree as E
print(E.parse(sys.argv[1]).find(".//add[@key=\"" + sys.argv[2] + "\"]").get("value"))' "$here/../src/App.config" "$1"
}

if ! mariadb-admin --host=127.0.0.1 --port=3306 --connect-timeout=2 ping >/dev/null 2>&1; then
  mkdir -p "$data"
  [ -d "$data/mysql" ] || mariadb-install-db --user=root --datadir="$data" >"$data.log" 2>&1
  setsid mariadbd --user=root --datadir="$data" --socket="$sock" --port=3306 --bind-address=127.0.0.1 >>"$data.log" 2>&1 < /dev/null &
  for _ in $(seq 60); do
    mariadb-admin --socket="$sock" ping >/dev/null 2>&1 && break
    sleep 1
  done
fi
admin=(mariadb -uroot)
[ -S "$sock" ] && admin+=(--socket="$sock")

db=$(setting WhatsNew.Database)
user=$(setting WhatsNew.User)
pass=$(setting WhatsNew.Password)
{
  echo "CREATE DATABASE IF NOT EXISTS \`$db\` CHARACTER SET latin1;"
  # 'localhost' too: the fresh install's anonymous ''@'localhost' would match first otherwise.
  for host in localhost 127.0.0.1 %; do
    echo "CREATE OR REPLACE USER '$user'@'$host' IDENTIFIED BY '$pass';"
    echo "GRANT SELECT ON \`$db\`.* TO '$user'@'$host';"
  done
  echo "USE \`$db\`;"
  cat "$here/../db/whatsnew.sql"
  cat <<'SQL'
DELETE FROM whatsnew;
INSERT INTO whatsnew (serverID, posted, message) VALUES
  (1, '2026-11-20 18:00:00', 'Winter event: the frozen pass is open.'),
  (1, '2026-10-02 09:30:00', 'Patch 1.4: the intro level loads faster.'),
  (1, '0000-00-00 00:00:00', 'Welcome to Obvirex!'),
  (1, '2026-08-15 12:00:00', 'Server 1 moved to new hardware.'),
  (2, '2026-11-25 10:00:00', 'Server 2: maintenance on Friday.'),
  (2, '2026-09-01 08:00:00', 'Server 2 is open.');
SQL
} | "${admin[@]}"
echo "What's New database ready: $db on 127.0.0.1:3306"
