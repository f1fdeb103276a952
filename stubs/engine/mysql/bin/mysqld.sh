# Stand-in for mysqld.exe: hands on to the copy of Debian's mariadbd beside it. It refuses root
# without --user, its messages are not under basedir, and the socket stays in the data folder.
aqui=$(dirname "$0")
chmod +x "$aqui/mariadbd" && exec "$aqui/mariadbd" "$@" --user="$(id -un)" --lc-messages-dir=/usr/share/mysql --socket=mysqld.sock
