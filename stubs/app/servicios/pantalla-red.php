<?php
// Stand-in for the tablet display (router of php's built-in server on the LAN address): a page with
// the business name. php's built-in server prepends nothing to its router.
require dirname(__DIR__) . '/config/InicioPHP.php';
$empresa = $db->query('SELECT nombre FROM empresa ORDER BY id LIMIT 1')->fetch_row();
?>
<!DOCTYPE html>
<html lang="es"><head><meta charset="utf-8"><title>RenroNia</title></head>
<body><h1><?= htmlspecialchars($empresa[0] ?? 'RenroNia') ?></h1></body></html>
