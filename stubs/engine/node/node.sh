# Stand-in for node.exe: hands on to the copy of this machine's node beside it.
aqui=$(dirname "$0")
chmod +x "$aqui/node" && exec "$aqui/node" "$@"
