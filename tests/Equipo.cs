/*
 * Helpers for the tests. They run the built installer and programs under Mono as child processes,
 * give each test its own temporary folder and three free ports, poll for conditions, and stop and
 * remove what a test left. Installs use `--pruebas`, `--silencioso` and `crear_accesos=false`, so
 * no dialogs appear and no shortcuts are made. Test parallelization is disabled because the port
 * counter is shared and the services are real.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

// The tests that install start real services on their own ports: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Renrivia {
    /// <summary>
    /// The built programs, run under Mono as a user runs them, each test in its own folder and ports.
    /// </summary>
    static class Equipo {
        /// <summary>
        /// Shared by all tests. Ports are taken from 47101 upward, and the counter never goes back.
        /// </summary>
        static int siguiente = 47100;
        public static string Programa(string parte, string exe) {
            // Swaps the tests' bin folder for another project's. For example
            // ".../tests/bin/Debug/" becomes ".../Instalar/bin/Debug/".
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace("/tests/bin/", "/" + parte + "/bin/"), exe);
        }
        public static string Instalador { get { return Programa("Instalar", "Instalar-RenroNia.exe"); } }
        public static string Carpeta() { return Path.Combine(Path.GetTempPath(), "renronia-" + Guid.NewGuid().ToString("N").Substring(0, 8)); }
        public static int[] Puertos() {
            var puertos = new List<int>();
            while (puertos.Count < 3) if (!Base.Port(++siguiente)) puertos.Add(siguiente);
            return puertos.ToArray();
        }
        /// <summary>
        /// [47101,47102,47103] gives "puerto_web=47101 puerto_db=47102 puerto_bot=47103". The
        /// installer stores these as ints.
        /// </summary>
        public static string Opciones(int[] p) { return "puerto_web=" + p[0] + " puerto_db=" + p[1] + " puerto_bot=" + p[2]; }

        /// <summary>Runs a command and returns its exit code with stdout and stderr.</summary>
        public static int Correr(string archivo, string argumentos, out string salida, int segundos = 240) {
            var info = new ProcessStartInfo(archivo, argumentos) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(info)) {
                // Both streams are read asynchronously before waiting, so a full pipe cannot block
                // the child.
                var o = p.StandardOutput.ReadToEndAsync(); var e = p.StandardError.ReadToEndAsync();
                // On timeout the child is killed and the test fails with the command line.
                if (!p.WaitForExit(segundos * 1000)) { p.Kill(); throw new TimeoutException(archivo + " " + argumentos); }
                salida = o.Result + e.Result;
                return p.ExitCode;
            }
        }
        public static int Mono(string exe, string argumentos, out string salida) { return Correr("mono", Base.Q(exe) + " " + argumentos, out salida); }
        public static int Instalar(string raiz, string argumentos, out string salida) {
            // The quoted root comes first and has no '=', so the installer takes it as the folder.
            return Mono(Instalador, Base.Q(raiz) + " --pruebas --silencioso crear_accesos=false " + argumentos, out salida);
        }
        public static string InstalarNueva(out int[] puertos) {
            string raiz = Carpeta(), salida; puertos = Puertos();
            Assert.True(Instalar(raiz, Opciones(puertos), out salida) == 0, salida);
            return raiz;
        }
        public static void Cerrados(int[] puertos) { foreach (int p in puertos) Assert.False(Base.Port(p), "puerto " + p + " abierto"); }
        public static void Esperar(Func<bool> listo, int segundos, string que) {
            for (var fin = DateTime.UtcNow.AddSeconds(segundos); !listo(); System.Threading.Thread.Sleep(300))
                if (DateTime.UtcNow > fin) throw new TimeoutException(que);
        }
        /// <summary>Stops what a test left running, a centre included, and removes its folder.</summary>
        public static void Limpiar(string raiz) {
            // Services are stopped through Motors only when a config exists. Any failure is
            // ignored so the cleanup goes on.
            try { if (File.Exists(Path.Combine(raiz, "config/instalacion.json"))) new Motors(raiz).Stop(); } catch { }
            // pkill -f kills every process whose command line contains the root, such as a centre
            // started under xvfb-run.
            string salida; Correr("pkill", "-f " + raiz, out salida);
            try { Directory.Delete(raiz, true); } catch { }
        }
    }
}
