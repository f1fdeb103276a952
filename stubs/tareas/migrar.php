<?php
// Stand-in for the POS web system's task: applies each migration not yet recorded, and records it.
$hechas = array_column($db->query('SELECT nombre FROM migraciones')->fetch_all(), 0);
$registro = $db->prepare('INSERT INTO migraciones (nombre) VALUES (?)');
foreach (glob("$raiz/migraciones/*.sql") as $archivo) {
    $nombre = basename($archivo);
    if (in_array($nombre, $hechas, true)) continue;
    aplicar_sql($db, $archivo);
    $registro->bind_param('s', $nombre);
    $registro->execute();
    echo "Migración aplicada: $nombre\n";
}
