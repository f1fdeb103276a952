/*
 * End-to-end tests that run the installer, the uninstaller and the control centre as separate Mono
 * processes, each in a fresh temporary root. Every test removes its root with Equipo.Limpiar in a
 * finally block. They cover a fresh install, an update while the database runs, refused folders,
 * modes and ports, an uninstall that keeps data, an uninstaller without a valid record, and the
 * centre closing through `--salir`, including inside its own network namespace. The Centro helper
 * starts the centre, waits for a readiness condition, runs a check and always asks the centre to
 * leave.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Renrivia {
    /// <summary>The installer, the uninstaller and the control centre as a user runs them.</summary>
    public class Programas {
        [Fact]
        public void InstalaEnCarpetaVacia() {
            int[] puertos; string raiz = Equipo.InstalarNueva(out puertos);
            try {
                Assert.True(Base.Flag(Base.Read(Path.Combine(raiz, "config/instalacion.json")), "instalada"));
                // The manifest maps each relative path to a hash. Every listed file must match
                // Base.Sha of the installed file.
                var huellas = Base.Json.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(raiz, Mantenimiento.Manifest)));
                Assert.Contains("RenroNia.exe", huellas.Keys);
                foreach (var archivo in huellas) Assert.Equal(archivo.Value, Base.Sha(Path.Combine(raiz, archivo.Key)));
                Assert.True(File.Exists(Path.Combine(raiz, Mantenimiento.Desinstalador)));
                // The installer leaves none of the three ports open.
                Equipo.Cerrados(puertos);
            } finally { Equipo.Limpiar(raiz); }
        }

        [Fact]
        public void ActualizaConLaBaseEnMarcha() {
            int[] puertos; string raiz = Equipo.InstalarNueva(out puertos), salida;
            try {
                new Motors(raiz).Start(s => { });
                // A local edit to a program file. The update must copy it into respaldos and put
                // back the packaged version.
                File.AppendAllText(Path.Combine(raiz, "tareas/migrar.php"), "// cambio local\n");
                Assert.True(Equipo.Instalar(raiz, "", out salida) == 0, salida);
                // The database started above is still running, so the update must dump it before
                // replacing files.
                Assert.Contains("Creando respaldo de la base existente", salida);
                var respaldos = Path.Combine(raiz, "respaldos");
                // Single requires exactly one dump and exactly one saved copy of migrar.php.
                Assert.Contains("CREATE TABLE `empresa`", File.ReadAllText(Directory.GetFiles(respaldos, "respaldo-*.sql").Single()));
                Assert.Contains("// cambio local", File.ReadAllText(Directory.GetFiles(respaldos, "migrar.php", SearchOption.AllDirectories).Single()));
                Assert.DoesNotContain("// cambio local", File.ReadAllText(Path.Combine(raiz, "tareas/migrar.php")));
                Equipo.Cerrados(puertos);
            } finally { Equipo.Limpiar(raiz); }
        }

        [Fact]
        public void RechazaCarpetasModosYPuertos() {
            string raiz = Equipo.Carpeta(), salida; int[] p = Equipo.Puertos();
            try {
                // One stray file is enough for the folder to count as another installation's.
                Directory.CreateDirectory(raiz); File.WriteAllText(Path.Combine(raiz, "otro.txt"), "");
                Assert.Equal(1, Equipo.Instalar(raiz, Equipo.Opciones(p), out salida));
                Assert.Contains("La carpeta tiene archivos de otra instalación", salida);
                // The folder is removed so that the next failures come only from the port options.
                Directory.Delete(raiz, true);
                // Using the same port for web and database is refused.
                Assert.Equal(1, Equipo.Instalar(raiz, "puerto_web=" + p[0] + " puerto_db=" + p[0] + " puerto_bot=" + p[2], out salida));
                Assert.Contains("Selecciona tres puertos locales diferentes", salida);
                // Port 80 is refused with the same message.
                Assert.Equal(1, Equipo.Instalar(raiz, "puerto_web=80 puerto_db=" + p[1] + " puerto_bot=" + p[2], out salida));
                Assert.Contains("Selecciona tres puertos locales diferentes", salida);
                // A listener on loopback makes p[1] busy. It is stopped in the finally block.
                var ocupado = new TcpListener(IPAddress.Loopback, p[1]); ocupado.Start();
                try { Assert.Equal(1, Equipo.Instalar(raiz, Equipo.Opciones(p), out salida)); } finally { ocupado.Stop(); }
                Assert.Contains("El puerto " + p[1] + " está ocupado", salida);
                // A config written by NewConfig(false,false) is refused as "otro modo de
                // RenroNia".
                Base.Write(Path.Combine(raiz, "config/instalacion.json"), Base.NewConfig(false, false));
                Assert.Equal(1, Equipo.Instalar(raiz, "", out salida));
                Assert.Contains("otro modo de RenroNia", salida);
                Base.Write(Path.Combine(raiz, "config/instalacion.json"), Base.NewConfig(true, false));
                // empresa.json with protocolo 2 is refused as an older synchronization.
                Base.Write(Path.Combine(raiz, "config/empresa.json"), new Dictionary<string, object> { { "protocolo", 2 } });
                Assert.Equal(1, Equipo.Instalar(raiz, "", out salida));
                Assert.Contains("sincronización anterior", salida);
                // After these refusals, config holds only the two files the test wrote.
                Assert.Equal(new[] { "empresa.json", "instalacion.json" }, Directory.GetFiles(Path.Combine(raiz, "config")).Select(Path.GetFileName).OrderBy(n => n));
            } finally { Equipo.Limpiar(raiz); }
        }

        [Fact]
        public void DesinstalaYConservaDatos() {
            int[] puertos; string raiz = Equipo.InstalarNueva(out puertos), salida;
            try {
                // This edit makes migrar.php local data, so the uninstaller must keep it.
                File.AppendAllText(Path.Combine(raiz, "tareas/migrar.php"), "// cambio local\n");
                Assert.True(Equipo.Mono(Path.Combine(raiz, Mantenimiento.Desinstalador), "--silencioso", out salida) == 0, salida);
                // Component paths are gone after uninstalling, while configuration, the database,
                // backups and the edited task remain.
                foreach (string programa in new[] { "RenroNia.exe", "engine", "app/public/login.php", "schema.sql", "tareas/comprobar.php" })
                    Assert.False(File.Exists(Path.Combine(raiz, programa)) || Directory.Exists(Path.Combine(raiz, programa)), programa);
                foreach (string dato in new[] { "config/instalacion.json", "data/mysql", "respaldos", "tareas/migrar.php" })
                    Assert.True(File.Exists(Path.Combine(raiz, dato)) || Directory.Exists(Path.Combine(raiz, dato)), dato);
                Assert.Contains("Componentes retirados", File.ReadAllText(Path.Combine(raiz, "logs/desinstalacion.log")));
                Equipo.Cerrados(puertos);
            } finally { Equipo.Limpiar(raiz); }
        }

        [Fact]
        public void DesinstaladorRechazaSinRegistroValido() {
            string raiz = Equipo.Carpeta(), salida;
            try {
                // The logs folder lets the uninstaller write the log read below. With no config,
                // it refuses.
                Directory.CreateDirectory(Path.Combine(raiz, "logs"));
                string exe = Path.Combine(raiz, Mantenimiento.Desinstalador);
                File.Copy(Equipo.Programa("Desinstalar", Mantenimiento.Desinstalador), exe);
                Assert.Equal(1, Equipo.Mono(exe, "--silencioso", out salida));
                Assert.Contains("No se encontró una instalación registrada", File.ReadAllText(Path.Combine(raiz, "logs/desinstalacion.log")));
                Base.Write(Path.Combine(raiz, "config/instalacion.json"), Base.NewConfig(true, false));
                File.WriteAllText(Path.Combine(raiz, "schema.sql"), "");
                // The manifest lists config/instalacion.json, which EsComponente treats as data,
                // with hash "0", and the record is refused. schema.sql is checked afterwards and
                // still exists after the refusal.
                Base.Write(Path.Combine(raiz, Mantenimiento.Manifest), new Dictionary<string, string> { { "schema.sql", Base.Sha(Path.Combine(raiz, "schema.sql")) }, { "config/instalacion.json", "0" } });
                Assert.Equal(1, Equipo.Mono(exe, "--silencioso", out salida));
                Assert.Contains("El registro de componentes es inválido", File.ReadAllText(Path.Combine(raiz, "logs/desinstalacion.log")));
                Assert.True(File.Exists(Path.Combine(raiz, "schema.sql")));
            } finally { Equipo.Limpiar(raiz); }
        }

        [Fact]
        public void CentroSeCierraConSalir() {
            int[] puertos; string raiz = Equipo.InstalarNueva(out puertos);
            try {
                // xvfb-run -a provides a virtual display. The centre counts as ready once the bot
                // port answers.
                Centro(raiz, "xvfb-run", "-a mono " + Base.Q(Path.Combine(raiz, "RenroNia.exe")) + " --inicio", () => Base.Port(puertos[2]), () => { });
                Equipo.Cerrados(puertos);
            } finally { Equipo.Limpiar(raiz); }
        }

        [Fact]
        public void PantallaDeTabletEnRedPropia() {
            // A random name of "rn" plus six hex characters keeps the namespace and veth names
            // apart from existing ones.
            int[] puertos; string raiz = Equipo.InstalarNueva(out puertos), red = "rn" + Guid.NewGuid().ToString("N").Substring(0, 6), salida;
            var pasos = new[] { "netns add " + red, "link add " + red + "h type veth peer name " + red + "n", "link set " + red + "n netns " + red,
                "-n " + red + " addr add 10.213.77.2/24 dev " + red + "n", "-n " + red + " link set " + red + "n up", "-n " + red + " link set lo up",
                "link set " + red + "h up", "-n " + red + " route add default via 10.213.77.1" };
            try {
                foreach (string paso in pasos) Assert.True(Equipo.Correr("ip", paso, out salida) == 0, paso + ": " + salida);
                // "tablet" true in the appearance file makes the centre write display-red.json,
                // which is the readiness condition here.
                Base.Write(Path.Combine(raiz, "config/apariencia-equipo.json"), new Dictionary<string, object> { { "tablet", true } });
                string archivo = Path.Combine(raiz, "config/display-red.json");
                Centro(raiz, "ip", "netns exec " + red + " xvfb-run -a mono " + Base.Q(Path.Combine(raiz, "RenroNia.exe")) + " --inicio", () => File.Exists(archivo), () => {
                    var pantalla = Base.Read(archivo);
                    Assert.Equal("10.213.77.2", Base.Str(pantalla, "ip"));
                    // The display listens on the web port plus 3. The /24 prefix comes from the
                    // interface mask.
                    Assert.Equal(puertos[0] + 3, Base.Num(pantalla, "puerto"));
                    Assert.Equal(24, Base.Num(pantalla, "prefijo"));
                    // The page is fetched from inside the namespace, at the address the centre
                    // published.
                    Assert.Equal(0, Equipo.Correr("ip", "netns exec " + red + " php -r \"echo file_get_contents('http://10.213.77.2:" + (puertos[0] + 3) + "/');\"", out salida));
                    Assert.Contains("<h1>RenroNia</h1>", salida);
                });
            } finally {
                Equipo.Limpiar(raiz);
                // The namespace and the host end of the veth pair are deleted even if the test
                // failed.
                Equipo.Correr("ip", "netns del " + red, out salida); Equipo.Correr("ip", "link del " + red + "h", out salida);
            }
        }

        /// <summary>
        /// Starts the centre, waits until it is ready, runs the check, then asks it to leave with
        /// --salir: it stops its services and exits.
        /// </summary>
        static void Centro(string raiz, string archivo, string argumentos, Func<bool> listo, Action mientras) {
            // The helper waits up to 90 s for readiness or an early exit, fails if the centre
            // already exited, and runs the check. In finally it runs a second RenroNia.exe with
            // `--salir` and gives the centre 40 s to exit.
            using (var centro = Process.Start(new ProcessStartInfo(archivo, argumentos) { UseShellExecute = false })) {
                try {
                    Equipo.Esperar(() => listo() || centro.HasExited, 90, "servicios del centro");
                    Assert.False(centro.HasExited, "el centro terminó antes de tiempo");
                    mientras();
                } finally {
                    string salida;
                    Assert.Equal(0, Equipo.Mono(Path.Combine(raiz, "RenroNia.exe"), "--salir", out salida));
                    Assert.True(centro.WaitForExit(40000), "el centro no se cerró");
                }
            }
        }
    }
}
