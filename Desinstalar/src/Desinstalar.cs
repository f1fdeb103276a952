/*
 * Uninstalls the program from the folder the executable runs in, leaving data, configuration and
 * backups in place. Main finds the root folder, asks for confirmation unless "--silencioso" is
 * passed, and holds the maintenance lock while Quitar runs. It then reports how many modified
 * program files were kept, or logs the error and returns exit code 1. Quitar checks the
 * installation record, stops the running instance and autostart, deletes manifest files whose hash
 * still matches, and prunes emptied folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Renrivia {
    static class Desinstalar {
        [STAThread]
        static int Main(string[] args) {
            // Turning both switches off lets System.IO on .NET Framework accept long paths inside
            // deep installation folders.
            AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
            AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
            var silencioso = Array.IndexOf(args, "--silencioso") >= 0;
            string raiz = null;
            try {
                raiz = Mantenimiento.Raiz(AppDomain.CurrentDomain.BaseDirectory);
                if (!silencioso && MessageBox.Show("Se quitarán RenroNia y sus accesos. Los datos, la configuración y los respaldos quedarán en:\n\n" + raiz + "\n\nPuedes instalar otra versión en esta misma carpeta.",
                    "Desinstalar RenroNia", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return 0;
                int dejados;
                // The mutex is released in finally before it is disposed, so it is freed even when
                // Quitar throws.
                using (var candado = Mantenimiento.Candado(raiz)) {
                    try { dejados = Quitar(raiz); }
                    finally { candado.ReleaseMutex(); }
                }
                if (!silencioso) MessageBox.Show("RenroNia se desinstaló. Los datos se conservaron." + (dejados == 0 ? ""
                    : "\nSe dejaron " + dejados + " archivos del programa que habían sido modificados."), "RenroNia",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            } catch (Exception ex) {
                // The log write is attempted only once the root is known, and its IO or access
                // errors are swallowed so the original message still reaches the user.
                if (raiz != null) try { File.AppendAllText(Path.Combine(raiz, "logs", "desinstalacion.log"), DateTime.Now.ToString("s") + " " + ex.Message + Environment.NewLine); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                if (!silencioso) MessageBox.Show(ex.Message, "Desinstalar RenroNia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }
        }

        static int Quitar(string raiz) {
            var datos = Mantenimiento.RutaPrograma(raiz, "config/instalacion.json");
            var registro = Mantenimiento.RutaPrograma(raiz, Mantenimiento.Manifest);
            if (!File.Exists(datos) || !File.Exists(registro))
                throw new InvalidOperationException("No se encontró una instalación registrada en esta carpeta.");
            var instalacion = Base.Read(datos);
            // A missing or malformed "instancia" value throws here, before any file is touched.
            Guid.Parse(Base.Str(instalacion, "instancia"));
            var archivos = Base.Json.Deserialize<Dictionary<string, string>>(File.ReadAllText(registro));
            var quitar = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in archivos) {
                // Every manifest entry is checked before any deletion, so one invalid key aborts
                // the whole uninstall; keys naming the same path with different letter case make
                // Add throw.
                if (!Mantenimiento.EsComponente(item.Key)) throw new InvalidOperationException("El registro de componentes es inválido.");
                quitar.Add(Mantenimiento.RutaPrograma(raiz, item.Key), item.Value);
            }

            Mantenimiento.CerrarInstancia(raiz, instalacion);
            Base.AutoStart(raiz, false);
            var carpetas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int dejados = 0;
            foreach (var item in quitar) {
                if (!File.Exists(item.Key)) continue;
                // A hash that differs from the recorded one means the file changed after install,
                // so it is kept and counted.
                if (Base.Sha(item.Key) != item.Value) { dejados++; continue; }
                File.Delete(item.Key);
                // Collects each ancestor folder up to the root, e.g. root\bin\x\a.dll adds
                // root\bin\x and root\bin.
                for (var carpeta = Path.GetDirectoryName(item.Key); !carpeta.Equals(raiz, StringComparison.OrdinalIgnoreCase);
                     carpeta = Path.GetDirectoryName(carpeta)) carpetas.Add(carpeta);
            }
            // Longest paths come first, so child folders go before their parents and a parent can
            // become empty; folders that still hold entries stay.
            foreach (var carpeta in carpetas.OrderByDescending(d => d.Length))
                if (Directory.Exists(carpeta) && !Directory.EnumerateFileSystemEntries(carpeta).Any()) Directory.Delete(carpeta);
            Mantenimiento.QuitarRegistro(raiz, instalacion);
            File.AppendAllText(Path.Combine(raiz, "logs", "desinstalacion.log"), DateTime.Now.ToString("s") + " Componentes retirados. Se conservaron los datos." + Environment.NewLine);
            return dejados;
        }
    }
}
