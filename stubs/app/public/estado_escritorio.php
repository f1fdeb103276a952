<?php
// Stand-in for the POS health endpoint that the centre reads: only for this installation's secret.
if (!hash_equals($instalacion['secreto_local'], $_SERVER['HTTP_X_RENRIVIA_INSTANCIA'] ?? '')) {
    http_response_code(403);
    exit;
}
$empresa = $db->query('SELECT nombre FROM empresa ORDER BY id LIMIT 1')->fetch_row();
$pendientes = $db->query('SELECT COUNT(*) FROM cambios WHERE enviado = 0')->fetch_row();
header('Content-Type: application/json');
echo json_encode(['ok' => true, 'instancia' => $instalacion['instancia'], 'activado' => $empresa !== null,
    'empresa' => $empresa[0] ?? null, 'pendientes' => (int)$pendientes[0]]);
