<?php
// Stand-in for the POS web system's task: the tables and the folders that it writes.
$consulta = $db->prepare('SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name = ?');
foreach (['empresa', 'migraciones', 'cambios'] as $tabla) {
    $consulta->bind_param('s', $tabla);
    $consulta->execute();
    if (!$consulta->get_result()->fetch_row()[0]) {
        fwrite(STDERR, "Falta la tabla $tabla.\n");
        exit(1);
    }
}
foreach (['data/sesiones', 'respaldos', 'logs'] as $carpeta) {
    if (!is_writable("$raiz/$carpeta")) {
        fwrite(STDERR, "No se puede escribir en $carpeta.\n");
        exit(1);
    }
}
