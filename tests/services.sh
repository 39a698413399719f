#!/usr/bin/env bash
# Installs and starts the servers the tests talk to, all on 127.0.0.1: MariaDB (3306) and
# PostgreSQL (5432), each with the user setu / setu, and an sshd (2222) with the user setutunnel /
# setutunnel in front of them; installs python3-aiosmtpd for the tests to start, and the MongoDB
# stand-in's npm packages. Safe to run again.
set -euo pipefail
pkgs="mariadb-server postgresql openssh-server python3-aiosmtpd"
if ! dpkg -s $pkgs >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $pkgs >/dev/null
fi

service mariadb start >/dev/null || service mysql start >/dev/null
mariadb -uroot -e "CREATE USER IF NOT EXISTS 'setu'@'%' IDENTIFIED BY 'setu'; CREATE USER IF NOT EXISTS 'setu'@'localhost' IDENTIFIED BY 'setu'; GRANT ALL ON *.* TO 'setu'@'%' WITH GRANT OPTION; GRANT ALL ON *.* TO 'setu'@'localhost' WITH GRANT OPTION;"

service postgresql start >/dev/null
su postgres -c "psql -qtc \"SELECT 1 FROM pg_roles WHERE rolname = 'setu'\"" | grep -q 1 \
  || su postgres -c "psql -qc \"CREATE ROLE setu LOGIN SUPERUSER PASSWORD 'setu'\""

id setutunnel >/dev/null 2>&1 || useradd -m setutunnel
echo 'setutunnel:setutunnel' | chpasswd
mkdir -p /run/sshd
ssh-keygen -A >/dev/null
pgrep -f "sshd -p 2222" >/dev/null || /usr/sbin/sshd -p 2222 -o ListenAddress=127.0.0.1 -o PasswordAuthentication=yes -o AllowTcpForwarding=yes

# The MongoDB stand-in's npm packages, from its lock file.
(cd "$(dirname "$0")/../stubs/mongo" && npm ci --no-audit --no-fund --loglevel=error >/dev/null)
