#!/usr/bin/env bash
# Readies the MariaDB that the tests and the example use, on a Debian machine, as root:
# installs mariadb-server when it is missing, starts it on 127.0.0.1 when it is not running,
# and creates the database and user of the default DBTOOLS_CONNECTION.
set -euo pipefail

if ! command -v mariadbd >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi

if ! mariadb-admin ping --silent >/dev/null 2>&1; then
    mkdir -p /run/mysqld
    chown mysql:mysql /run/mysqld
    nohup mariadbd --user=mysql --bind-address=127.0.0.1 --port=3306 >/tmp/mariadbd.log 2>&1 &
    for _ in $(seq 60); do
        mariadb-admin ping --silent >/dev/null 2>&1 && break
        sleep 1
    done
    mariadb-admin ping --silent
fi

# The tests make one database per test class, named dbtools_<class>, hence the pattern grant.
mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS dbtools;
CREATE USER IF NOT EXISTS 'dbtools'@'localhost' IDENTIFIED BY 'dbtools';
CREATE USER IF NOT EXISTS 'dbtools'@'127.0.0.1' IDENTIFIED BY 'dbtools';
GRANT ALL PRIVILEGES ON `dbtools%`.* TO 'dbtools'@'localhost';
GRANT ALL PRIVILEGES ON `dbtools%`.* TO 'dbtools'@'127.0.0.1';
SQL
