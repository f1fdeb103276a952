/*
 * Entry point of the control centre. It resolves the root from the executable's folder, then
 * either drops a request file for a running centre (`--salir`, or a second launch) or runs
 * EquipoForm while holding a mutex named after the installation.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Renrivia {
    static class Programa {
        [STAThread]
        static int Main(string[] args) {
            try {
                // Raiz throws InvalidOperationException for roots it refuses. The catch below
                // shows that as a message and exits with 1.
                string raiz = Mantenimiento.Raiz(AppDomain.CurrentDomain.BaseDirectory);
                // The running centre's Poll reads the request, stops the services and closes.
                if (Array.IndexOf(args, "--salir") >= 0) {
                    File.WriteAllText(Path.Combine(raiz, "data", "salir.solicitud"), "");
                    return 0;
                }
                var instalacion = Base.Read(Path.Combine(raiz, "config/instalacion.json"));
                // One centre per installation. A second launch asks the running one to open the POS.
                using (var unico = new Mutex(false, @"Local\RenroNia-Centro-" + Guid.Parse(Base.Str(instalacion, "instancia")).ToString())) {
                    // WaitOne(0) does not wait. False means another process already holds this
                    // installation's mutex.
                    if (!unico.WaitOne(0)) {
                        File.WriteAllText(Path.Combine(raiz, "data", "abrir.solicitud"), "");
                        return 0;
                    }
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // `--inicio` is passed to EquipoForm as a boolean. It is the argument the
                    // autostart Run entry adds.
                    Application.Run(new EquipoForm(raiz, Array.IndexOf(args, "--inicio") >= 0));
                }
                return 0;
            } catch (Exception ex) {
                MessageBox.Show(ex.Message, "RenroNia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }
        }
    }
}
