<?php
// Stand-in for the POS web system's bootstrap (php.ini's auto_prepend_file): the root, the settings
// of config/instalacion.json and the connection to this installation's database.
$raiz = dirname(__DIR__, 2);
$instalacion = json_decode(file_get_contents($raiz . '/config/instalacion.json'), true);
mysqli_report(MYSQLI_REPORT_ERROR | MYSQLI_REPORT_STRICT);
$db = new mysqli('127.0.0.1', 'root', trim(file_get_contents($raiz . '/config/administracion.key')), '', (int)$instalacion['puerto_db']);
$db->set_charset('utf8mb4');
// tareas/inicializar.php creates the database.
if ($db->query("SHOW DATABASES LIKE 'nexuspos'")->num_rows) $db->select_db('nexuspos');

function aplicar_sql($db, $archivo) {
    $db->multi_query(file_get_contents($archivo));
    while ($db->more_results()) $db->next_result();
}
