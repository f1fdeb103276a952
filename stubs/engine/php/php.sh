# Stand-in for php.exe: hands on to the copy of this machine's php beside it.
aqui=$(dirname "$0")
chmod +x "$aqui/php" && exec "$aqui/php" "$@"
