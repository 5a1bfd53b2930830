#!/bin/bash
# Sets up the ODBC database the console writes tag reads to (Settings OdbcDsn/DbTableName/DbFields):
# MariaDB database "rfid" with table "tag_reads" (reader, antenna, epc, timestamp), user "rfid",
# system DSN "RfidConsole" in /etc/odbc.ini, and the DSN name in Mono's registry (HKCU and HKLM
# "Software\ODBC\ODBC.INI\ODBC Data Sources") where the console's set-up page looks for DSNs.
# Run as root on Debian 12; safe to run again.
set -e
export DEBIAN_FRONTEND=noninteractive
dpkg -s mariadb-server odbc-mariadb unixodbc >/dev/null 2>&1 ||
	{ apt-get update -qq && apt-get install -y -qq mariadb-server odbc-mariadb unixodbc >/dev/null; }

# Start the server without systemd and wait until it answers.
mariadb-admin ping >/dev/null 2>&1 || service mariadb start >/dev/null 2>&1 ||
	{ mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld && (mysqld_safe >/dev/null 2>&1 &); }
for i in $(seq 60); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
mariadb-admin ping

mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS rfid;
CREATE USER IF NOT EXISTS 'rfid'@'localhost' IDENTIFIED BY 'rfid';
GRANT ALL PRIVILEGES ON rfid.* TO 'rfid'@'localhost';
CREATE TABLE IF NOT EXISTS rfid.tag_reads (reader INT, antenna INT, epc VARCHAR(128), `timestamp` DATETIME(3));
SQL

# The DSN, with the driver that odbc-mariadb registered in odbcinst.ini.
DRIVER=$(odbcinst -q -d | grep -m1 -i mariadb | tr -d '[]')
odbcinst -u -s -l -n RfidConsole >/dev/null 2>&1 || true
odbcinst -i -s -l -r >/dev/null <<EOF
[RfidConsole]
Description=RFID console tag reads
Driver=$DRIVER
Server=localhost
Socket=/run/mysqld/mysqld.sock
Database=rfid
User=rfid
Password=rfid
EOF

# Mono's Microsoft.Win32.Registry keeps each key as a folder (lower-case names) with a values.xml:
# HKCU under ~/.mono/registry/CurrentUser, HKLM under /etc/mono/registry/LocalMachine (or $MONO_REGISTRY_PATH).
for root in "${HOME:-/root}/.mono/registry/CurrentUser" "${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine"; do
	dir="$root/software/odbc/odbc.ini/odbc data sources"
	mkdir -p "$dir"
	[ -f "$dir/values.xml" ] || printf '<values>\n</values>\n' > "$dir/values.xml"
	grep -q 'name="RfidConsole"' "$dir/values.xml" ||
		sed -i "s|</values>|<value name=\"RfidConsole\"\ntype=\"string\">$DRIVER</value>\n</values>|" "$dir/values.xml"
done
echo "db-setup: DSN RfidConsole ($DRIVER) ready"
