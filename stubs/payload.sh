#!/bin/bash
# Payload build (stand-in for the Windows packaging of the engine and the web system): makes
# payload.zip from the built RenroNia.exe and Desinstalar-RenroNia.exe, the stand-in tree beside this
# script, copies of this machine's php (with its extension folder), mariadbd and node, and
# manifest.json with the SHA-256 of every other file.
# Usage: payload.sh <payload.zip> <RenroNia.exe folder> <Desinstalar-RenroNia.exe folder>
set -euo pipefail
salida=$(realpath -m "$1")
stubs=$(cd "$(dirname "$0")" && pwd)
arbol=$(mktemp -d)
trap 'rm -rf "$arbol"' EXIT
cp "$2/RenroNia.exe" "$2/RenroNia.exe.config" "$3/Desinstalar-RenroNia.exe" "$arbol/"
cp -r "$stubs/engine" "$stubs/app" "$stubs/tareas" "$stubs/migraciones" "$stubs/schema.sql" "$arbol/"
mcs -nologo -out:"$arbol/lanzador.exe" "$stubs/Lanzador.cs"
for exe in engine/php/php engine/mysql/bin/mysqld engine/mysql/bin/mysql_install_db engine/mysql/bin/mysqladmin engine/apache/bin/httpd engine/node/node; do
  cp "$arbol/lanzador.exe" "$arbol/$exe.exe"
done
rm "$arbol/lanzador.exe"
cp -L "$(command -v php)" "$arbol/engine/php/php"
cp -r "$(php -r 'echo ini_get("extension_dir");')" "$arbol/engine/php/ext"
cp -L "$(command -v mariadbd || echo /usr/sbin/mariadbd)" "$arbol/engine/mysql/bin/mariadbd"
cp -L "$(command -v node)" "$arbol/engine/node/node"
cd "$arbol"
find . -type f -printf '%P\n' | LC_ALL=C sort | while read -r archivo; do
  printf '"%s":"%s"\n' "$archivo" "$(sha256sum "$archivo" | cut -d' ' -f1)"
done | paste -sd, | sed 's/^/{/; s/$/}/' > "$arbol.json"
mv "$arbol.json" manifest.json
rm -f "$salida"
zip -qr -X "$salida" .
