# Stand-in for Apache's httpd.exe: reads Listen and DocumentRoot from the -f file; with -t checks
# that both are there, else serves DocumentRoot with the copy of php's built-in server.
aqui=$(cd "$(dirname "$0")" && pwd)
while [ $# -gt 0 ]; do
  case "$1" in
    -f) conf=$2; shift ;;
    -t) prueba=1 ;;
  esac
  shift
done
escucha=$(sed -n 's/^Listen \(.*\)$/\1/p' "$conf")
documentos=$(sed -n 's/^DocumentRoot "\(.*\)"$/\1/p' "$conf")
if [ -z "$escucha" ] || [ -z "$documentos" ]; then echo "Falta Listen o DocumentRoot en $conf" >&2; exit 1; fi
if [ -n "$prueba" ]; then echo "Syntax OK"; exit 0; fi
raiz=$(dirname "$(dirname "$(dirname "$aqui")")")
chmod +x "$raiz/engine/php/php" && exec "$raiz/engine/php/php" -c "$raiz/config/php.ini" -S "$escucha" -t "$documentos" "$aqui/router.php"
