#!/usr/bin/env bash
# Installs Debian's mariadb-server where it is missing, starts it on localhost and creates the
# database and user that the tests and the example connect with (see MYSQL_CONNECTION in README.md).
set -e
if ! command -v mariadbd >/dev/null; then
	apt-get update -qq
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
if ! mariadb-admin ping --silent >/dev/null 2>&1; then
	mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
	(mariadbd-safe --bind-address=localhost >/dev/null 2>&1 &)
	for i in $(seq 30); do mariadb-admin ping --silent >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb -e "CREATE DATABASE IF NOT EXISTS ormtest;
CREATE USER IF NOT EXISTS 'orm'@'localhost' IDENTIFIED BY 'orm';
GRANT ALL ON ormtest.* TO 'orm'@'localhost';"
