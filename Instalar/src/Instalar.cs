/*
 * Parses the installer's command line into a target folder, a dictionary of typed options and
 * three flags, asks for confirmation unless `--silencioso` is given, and hands everything to
 * `InstallCore.Run`. The exit code is 0 on success or when the user cancels, and 1 on any
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace Renrivia {
    static class Instalar {
        [STAThread]
        static int Main(string[] args) {
            var silencioso = Array.IndexOf(args, "--silencioso") >= 0;
            string carpeta = null;
            var opciones = new Dictionary<string, object>();
            foreach (string arg in args) {
                int igual = arg.IndexOf('=');
                // `--` arguments are only flags, so they never become options or the folder. Any
                // other argument with '=' after its first character becomes an option, and the
                // first argument with no '=' becomes the folder.
                if (arg.StartsWith("--")) continue;
                // Whole numbers and true/false keep their types in config/instalacion.json.
                if (igual > 0) {
                    string valor = arg.Substring(igual + 1); int numero; bool si;
                    // Values parse as int first, then bool, else string. For example
                    // "puerto_web=47101" gives 47101, "crear_accesos=false" gives false and
                    // "x=abc" gives "abc". A repeated key keeps its last value.
                    opciones[arg.Substring(0, igual)] = int.TryParse(valor, out numero) ? numero : bool.TryParse(valor, out si) ? (object)si : valor;
                } else if (carpeta == null) carpeta = arg;
            }
            // With no folder argument, the default is RenroNia under the user's local application
            // data folder.
            if (carpeta == null) carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenroNia");
            try {
                if (!silencioso && MessageBox.Show("Se instalará RenroNia en:\n\n" + carpeta, "Instalar RenroNia",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return 0;
                // Console.WriteLine is the output callback, so silent runs write their messages to
                // stdout. The tests read those messages there.
                string raiz = InstallCore.Run(carpeta, Array.IndexOf(args, "--pruebas") >= 0, Array.IndexOf(args, "--autoinicio") >= 0, opciones, Console.WriteLine);
                if (!silencioso) MessageBox.Show("RenroNia quedó listo en:\n\n" + raiz, "RenroNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            } catch (Exception ex) {
                // In silent mode the error text goes to stderr. The tests merge stderr with stdout
                // and check messages such as "El puerto ... está ocupado" there.
                if (silencioso) Console.Error.WriteLine(ex.Message);
                else MessageBox.Show(ex.Message, "Instalar RenroNia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }
        }
    }
}
