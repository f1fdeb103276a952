<?php
// Stand-in for the POS login: links the business by its name (the real POS signs in to the cloud).
$mensaje = '';
if ($_SERVER['REQUEST_METHOD'] === 'POST') {
    $nombre = trim($_POST['nombre'] ?? '');
    if ($nombre === '') {
        $mensaje = 'Escribe el nombre del negocio.';
    } else {
        $db->begin_transaction();
        $alta = $db->prepare('REPLACE INTO empresa (id, nombre) VALUES (1, ?)');
        $alta->bind_param('s', $nombre);
        $alta->execute();
        $db->query("INSERT INTO cambios (detalle) VALUES ('empresa vinculada')");
        $db->commit();
        $mensaje = 'Negocio vinculado: ' . $nombre;
    }
}
?>
<!DOCTYPE html>
<html lang="es"><head><meta charset="utf-8"><title>RenroNia</title></head>
<body>
<h1>RenroNia</h1>
<p><?= htmlspecialchars($mensaje) ?></p>
<form method="post"><input name="nombre" placeholder="Nombre del negocio"> <button>Vincular</button></form>
</body></html>
