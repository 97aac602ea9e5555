#!/usr/bin/env bash
# Stand-in for the Uni ERP's SQL Server: installs MariaDB from Debian's packages when missing,
# starts it on loopback with lower_case_table_names=1, creates the user smartdok/smartdok and the
# databases c, t and y afresh from erp.sql and the product's own SmartdokOrderActive script.
# Further arguments are SQL files loaded after those (sample rows). Safe to run twice.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
if ! command -v mariadbd >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
conf=/etc/mysql/mariadb.conf.d/99-smartdok.cnf
if [ ! -f "$conf" ]; then
  printf '[mysqld]\nbind-address = 127.0.0.1\nlower_case_table_names = 1\n' > "$conf"
  mariadb-admin ping >/dev/null 2>&1 && service mariadb stop >/dev/null
fi
mariadb-admin ping >/dev/null 2>&1 || service mariadb start >/dev/null
for db in c t y; do echo "DROP DATABASE IF EXISTS $db; CREATE DATABASE $db;"; done | mariadb
mariadb <<'SQL'
CREATE USER IF NOT EXISTS 'smartdok'@'localhost' IDENTIFIED BY 'smartdok';
GRANT ALL ON c.* TO 'smartdok'@'localhost';
GRANT ALL ON t.* TO 'smartdok'@'localhost';
GRANT ALL ON y.* TO 'smartdok'@'localhost';
SQL
# T-SQL names databases as c..TABLE; MariaDB as c.TABLE
for f in "$here/erp.sql" "$here/../002_SmartdokDxSuite/src/SmartdokOrderActive.sql" "$@"; do
  sed 's/\b\([cty]\)\.\./\1./g' "$f" | mariadb
done
