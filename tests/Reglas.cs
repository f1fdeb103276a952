/*
 * Unit tests of the rules under the programs, with no processes started: program paths kept inside
 * the root, what counts as a component, which roots are accepted, and the tablet's network choice
 * and prefix length.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Renrivia {
    /// <summary>The rules under the programs: package paths, program files, roots and the tablet's network.</summary>
    public class Reglas {
        [Fact]
        public void RutaProgramaQuedaDentroDeLaRaiz() {
            // Raiz accepts a fresh temporary folder and returns the root used below.
            string raiz = Mantenimiento.Raiz(Equipo.Carpeta());
            Assert.Equal(Path.Combine(raiz, "app", "public", "login.php"), Mantenimiento.RutaPrograma(raiz, "app/public/login.php"));
            // Refused paths include an empty path, an empty segment, "." or ".." segments, a
            // trailing dot or space, and a NUL character. An absolute path is refused too.
            foreach (string mala in new[] { "", "app//x", "./x", "app/../x", "x.", "x ", "a\0b" })
                Assert.Throws<InvalidOperationException>(() => Mantenimiento.RutaPrograma(raiz, mala));
            Assert.Throws<InvalidOperationException>(() => Mantenimiento.RutaPrograma(raiz, "/etc/passwd"));
        }

        [Fact]
        public void EsComponenteDejaLosDatosFuera() {
            foreach (string programa in new[] { "RenroNia.exe", "schema.sql", "engine/php/php.exe", "tareas/migrar.php", "app/public/login.php" })
                Assert.True(Mantenimiento.EsComponente(programa), programa);
            // The uninstaller itself, configuration, database files, uploads and storage are data,
            // not components.
            foreach (string dato in new[] { "Desinstalar-RenroNia.exe", "config/instalacion.json", "data/mysql/ibdata1", "app/public/uploads/logo.png", "app/storage/cache.json" })
                Assert.False(Mantenimiento.EsComponente(dato), dato);
        }

        [Fact]
        public void RaizRechazaCarpetasCortasYCaracteres() {
            // A root directly under /tmp is refused, and so is any root containing a quote, a
            // semicolon or a percent sign.
            foreach (string mala in new[] { "/tmp", "/tmp/a\"b", "/tmp/a;b", "/tmp/50%" })
                Assert.Throws<InvalidOperationException>(() => Mantenimiento.Raiz(mala));
            // A trailing slash is removed.
            Assert.Equal("/tmp/renronia", Mantenimiento.Raiz("/tmp/renronia/"));
        }

        [Fact]
        public void RedActivaEligeIPv4ConPuertaYPrefijo() {
            Assert.Equal(24, Apariencia.Prefijo(IPAddress.Parse("255.255.255.0")));
            Assert.Equal(0, Apariencia.Prefijo(IPAddress.Any));
            var red = Apariencia.RedActiva();
            // The result depends on the machine's network and may be null.
            if (red != null) {
                Assert.Equal(AddressFamily.InterNetwork, red.Address.AddressFamily);
                Assert.False(IPAddress.IsLoopback(red.Address));
            }
        }
    }
}
