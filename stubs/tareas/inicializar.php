<?php
// Stand-in for the POS web system's task: an empty database with the schema.
$db->query('CREATE DATABASE IF NOT EXISTS nexuspos CHARACTER SET utf8mb4');
$db->select_db('nexuspos');
aplicar_sql($db, "$raiz/schema.sql");
