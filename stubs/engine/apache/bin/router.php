<?php
// Stand-in for Apache's Alias in config/httpd.conf: the router of php's built-in server, mapping
// /nexuspos/ onto the app folder (DocumentRoot).
$ruta = parse_url($_SERVER['REQUEST_URI'], PHP_URL_PATH);
if (strpos($ruta, '/nexuspos/') === 0) $ruta = substr($ruta, strlen('/nexuspos'));
$archivo = realpath($_SERVER['DOCUMENT_ROOT'] . $ruta);
if ($archivo === false || !is_file($archivo) || strpos($archivo, realpath($_SERVER['DOCUMENT_ROOT']) . '/') !== 0) {
    http_response_code(404);
    return true;
}
if (substr($archivo, -4) !== '.php') {
    header('Content-Type: ' . mime_content_type($archivo));
    readfile($archivo);
    return true;
}
// mod_php prepends php.ini's auto_prepend_file to the page; php's built-in server skips it for a router.
chdir(dirname($archivo));
require ini_get('auto_prepend_file');
require $archivo;
