# Stand-in for mysqladmin.exe: Debian's mariadb-admin.
exec mariadb-admin "$@"
