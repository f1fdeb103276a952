-- Stand-in for the POS web system's migrations: the local changes waiting for the cloud.
CREATE TABLE IF NOT EXISTS cambios (id INT AUTO_INCREMENT PRIMARY KEY, detalle VARCHAR(255) NOT NULL, enviado TINYINT NOT NULL DEFAULT 0);
