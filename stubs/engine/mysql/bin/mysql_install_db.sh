# Stand-in for mysql_install_db.exe: Debian's mariadb-install-db into --datadir, then the password
# of --password set for root@localhost and root@'127.0.0.1' through a bootstrap of mariadbd.
set -e
for arg; do
  case "$arg" in
    --datadir=*) datos=${arg#--datadir=} ;;
    --password=*) clave=${arg#--password=} ;;
  esac
done
usuario=$(id -un)
mariadb-install-db --no-defaults --auth-root-authentication-method=normal --skip-test-db --user="$usuario" --datadir="$datos"
mariadbd --no-defaults --bootstrap --user="$usuario" --datadir="$datos" --lc-messages-dir=/usr/share/mysql --skip-networking <<SQL
FLUSH PRIVILEGES;
CREATE USER IF NOT EXISTS root@'127.0.0.1';
ALTER USER root@localhost IDENTIFIED BY '$clave';
ALTER USER root@'127.0.0.1' IDENTIFIED BY '$clave';
GRANT ALL PRIVILEGES ON *.* TO root@'127.0.0.1' WITH GRANT OPTION;
SQL
