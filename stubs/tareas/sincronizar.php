<?php
// Stand-in for the cloud sync (the cloud service is not here): sends up to 50 pending changes.
$db->query('UPDATE cambios SET enviado = 1 WHERE enviado = 0 ORDER BY id LIMIT 50');
$pendientes = $db->query('SELECT COUNT(*) FROM cambios WHERE enviado = 0')->fetch_row();
echo json_encode(['pendientes' => (int)$pendientes[0], 'en_curso' => false]);
