<?php
// Stand-in for the POS web system's backup: the database dumped by Debian's mariadb-dump.
$nombre = 'respaldo-' . date('Ymd-His') . '.sql';
putenv('MYSQL_PWD=' . trim(file_get_contents("$raiz/config/administracion.key")));
exec('mariadb-dump --host=127.0.0.1 --port=' . (int)$instalacion['puerto_db'] . ' --user=root --databases nexuspos --result-file='
    . escapeshellarg("$raiz/respaldos/$nombre") . ' 2>&1', $salida, $codigo);
if ($codigo !== 0) {
    fwrite(STDERR, implode("\n", $salida) . "\n");
    exit(1);
}
echo json_encode(['archivo' => $nombre]);
