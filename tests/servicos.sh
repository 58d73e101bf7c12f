#!/usr/bin/env bash
# Instala (quando faltam) e inicia o que os testes precisam: MariaDB (Debian mariadb-server) em
# 127.0.0.1:3306 com o banco e o usuário "telviren", unixODBC e o driver "MariaDB Unicode".
set -euo pipefail
if ! command -v mariadbd >/dev/null || ! grep -q "MariaDB Unicode" /etc/odbcinst.ini 2>/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server unixodbc odbc-mariadb >/dev/null
fi
if ! mariadb-admin ping --silent >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  [ -d /var/lib/mysql/mysql ] || mariadb-install-db --user=mysql --datadir=/var/lib/mysql >/dev/null
  nohup mariadbd --user=mysql --bind-address=127.0.0.1 --port=3306 >/var/log/mariadbd-telviren.log 2>&1 &
  for _ in $(seq 60); do mariadb-admin ping --silent >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb -e "CREATE DATABASE IF NOT EXISTS telviren;
  CREATE USER IF NOT EXISTS 'telviren'@'localhost' IDENTIFIED BY 'telviren';
  CREATE USER IF NOT EXISTS 'telviren'@'%' IDENTIFIED BY 'telviren';
  GRANT ALL ON telviren.* TO 'telviren'@'localhost';
  GRANT ALL ON telviren.* TO 'telviren'@'%';"
