/*
 * Installs or updates the program into a local folder from a zip embedded in the running assembly,
 * then registers it for uninstall and adds shortcuts. InstallCore.Run normalises the folder
 * through Mantenimiento.Raiz and holds a per-folder named mutex for the whole run. Inside that
 * lock, Instalar checks the saved config, stops a running instance, copies changed package files
 * and starts then stops the services. Most paths it writes inside the root are first checked by
 * RutaPrograma or ValidarEnlaces, which keep writes inside the root and away from reparse points.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Renrivia {
    /// <summary>
    /// Static helpers for path checks, locking, instance shutdown and per-user Windows
    /// registration; the class holds no mutable state.
    /// </summary>
    internal static class Mantenimiento {
        /// <summary>
        /// Per-user uninstall key under HKCU; Registrar adds one subkey per instance id and
        /// QuitarRegistro removes it.
        /// </summary>
        const string Registro = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        public const string Desinstalador = "Desinstalar-RenroNia.exe";
        /// <summary>
        /// Relative path of the JSON map from component path to hash, which Instalar merges and
        /// rewrites on every run.
        /// </summary>
        public const string Manifest = "config/archivos-instalados.json";

        /// <summary>
        /// Returns the absolute root without a trailing separator, which RutaPrograma's prefix test
        /// depends on. It rejects UNC shares, names containing a quote, CR, LF, percent or
        /// semicolon, and anything shorter than five characters. For example "C:\" trims to "C:"
        /// (length 2) and fails, while "D:\App" passes.
        /// </summary>
        public static string Raiz(string destino) {
            string raiz = Path.GetFullPath(destino).TrimEnd(Path.DirectorySeparatorChar);
            if (raiz.Length < 5 || raiz.StartsWith(@"\\") || raiz.IndexOfAny(new[] { '"', '\r', '\n', '%', ';' }) >= 0)
                throw new InvalidOperationException("Elige una carpeta local para RenroNia.");
            ValidarEnlaces(raiz);
            return raiz;
        }

        /// <summary>
        /// Throws if ruta is a file reparse point, or if it or any existing ancestor directory is
        /// one, walking Parent up to the drive root. Missing directories are skipped, so a path
        /// that does not exist yet passes as long as its existing ancestors are plain folders.
        /// </summary>
        public static void ValidarEnlaces(string ruta) {
            if (File.Exists(ruta) && (File.GetAttributes(ruta) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("No se modifican archivos enlazados.");
            for (var actual = new DirectoryInfo(Directory.Exists(ruta) ? ruta : Path.GetDirectoryName(ruta)); actual != null; actual = actual.Parent)
                if (actual.Exists && (actual.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException("No se modifican carpetas enlazadas.");
        }

        /// <summary>
        /// Takes a named mutex without waiting. The name is keyed on a hash of the upper-cased
        /// root, so "c:\x" and "C:\X" share one lock while different folders do not. The Local\
        /// prefix scopes the name to the current session. The caller owns the returned mutex and
        /// must release and dispose it. If another holder has it, the mutex is disposed here and
        /// the call throws.
        /// </summary>
        public static Mutex Candado(string raiz) {
            using (SHA256 hash = SHA256.Create()) {
                // Hex of the 32-byte hash with the dashes removed, giving 64 characters.
                string id = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(raiz.ToUpperInvariant()))).Replace("-", "");
                var mutex = new Mutex(false, @"Local\RenroNia-Mantenimiento-" + id);
                try {
                    // An abandoned mutex counts as acquired, because WaitOne hands ownership over
                    // when it throws AbandonedMutexException.
                    if (mutex.WaitOne(0)) return mutex;
                } catch (AbandonedMutexException) {
                    return mutex;
                }
                mutex.Dispose();
                throw new InvalidOperationException("Ya hay un mantenimiento en esta carpeta.");
            }
        }

        /// <summary>
        /// Maps a '/'-separated package path to an absolute path inside raiz, where raiz must come
        /// from Raiz. The first guard rejects empty, "." or ".." segments, invalid file-name
        /// characters and segments ending in a space or dot, which Windows path handling would
        /// strip. For example "app//x", "/x" and "app/../x" all fail here.
        /// </summary>
        public static string RutaPrograma(string raiz, string relativa) {
            string[] partes = relativa.Split('/');
            if (Array.Exists(partes, p => p == "" || p == "." || p == ".." || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || p.TrimEnd(' ', '.') != p))
                throw new InvalidOperationException("El paquete contiene una ruta inválida.");
            string destino = Path.GetFullPath(Path.Combine(raiz, relativa.Replace('/', Path.DirectorySeparatorChar)));
            // Second guard after normalisation. The resolved path must stay strictly inside the
            // root, which is why the separator is appended: "C:\Obve" must not match "C:\RenroNia".
            if (!destino.StartsWith(raiz + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("La ruta está fuera de RenroNia.");
            // A junction or symlink already inside the root could redirect the write elsewhere, so
            // links are checked on the resolved path too.
            ValidarEnlaces(destino);
            return destino;
        }

        /// <summary>
        /// Classifies a package path, ignoring case, as program code the installer may overwrite
        /// and record in the manifest. The rule is a fixed list of top-level files, everything
        /// under engine/, migraciones/ and tareas/, and app/ except paths containing /uploads/ or
        /// /storage/. For example "app/index.php" is true and "app/public/uploads/a.png" is false.
        /// </summary>
        public static bool EsComponente(string relativa) {
            string ruta = relativa.ToLowerInvariant();
            if (ruta == "renronia.exe" || ruta == "renronia.exe.config" || ruta == "schema.sql" || ruta == "avisos-componentes.txt") return true;
            if (ruta.StartsWith("engine/") || ruta.StartsWith("migraciones/") || ruta.StartsWith("tareas/")) return true;
            return ruta.StartsWith("app/") && !ruta.Contains("/uploads/") && !ruta.Contains("/storage/");
        }

        /// <summary>
        /// Asks the copy running from this root to exit with --salir, then polls every 300 ms for
        /// up to 40 seconds. If it is still running, the call throws with a message asking the user
        /// to close it. Motors.Stop runs even when no process was found. Afterwards the three
        /// configured ports must be free.
        /// </summary>
        public static void CerrarInstancia(string raiz, Dictionary<string, object> config) {
            string exe = Path.Combine(raiz, "RenroNia.exe");
            if (File.Exists(exe) && ProcesosCentro(exe)) {
                ValidarEnlaces(exe);
                Base.Exec(exe, "--salir", raiz, 5000, null);
                DateTime limite = DateTime.UtcNow.AddSeconds(40);
                while (ProcesosCentro(exe) && DateTime.UtcNow < limite) Thread.Sleep(300);
                if (ProcesosCentro(exe)) throw new InvalidOperationException("Cierra RenroNia desde la bandeja de Windows y vuelve a intentar.");
            }
            new Motors(raiz).Stop();
            foreach (string clave in new[] { "puerto_web", "puerto_db", "puerto_bot" })
                if (Base.Port(Base.Num(config, clave))) throw new InvalidOperationException("El puerto " + Base.Num(config, clave) + " sigue ocupado. Revisa qué programa lo usa.");
        }

        /// <summary>
        /// Counts only processes with the program's name whose main module path equals exe,
        /// ignoring case, so copies in other folders are ignored. A process that exits or denies
        /// access while being read throws and is skipped. Each Process object is disposed.
        /// </summary>
        static bool ProcesosCentro(string exe) {
            foreach (Process proceso in Process.GetProcessesByName("RenroNia"))
                using (proceso) {
                    try { if (Iguales(proceso.MainModule.FileName, exe)) return true; }
                    catch (System.ComponentModel.Win32Exception) { }
                    catch (InvalidOperationException) { }
                }
            return false;
        }

        /// <summary>
        /// Writes the Add/Remove Programs entry and the shortcuts unless crear_accesos is present
        /// and false; a missing key means create. The key name comes from the parsed instancia
        /// GUID, so an invalid id throws before anything is written. FileVersion is read from the
        /// installed exe, so the exe must already be in place.
        /// </summary>
        public static void Registrar(string raiz, Dictionary<string, object> config) {
            if (config.ContainsKey("crear_accesos") && !Base.Flag(config, "crear_accesos")) return;
            string id = "RenroNia-" + Guid.Parse(Base.Str(config, "instancia")).ToString();
            string nombre = Base.Flag(config, "pruebas") ? "RenroNia Pruebas" : "RenroNia - nube-pos.example";
            string exe = Path.Combine(raiz, "RenroNia.exe");
            string version = FileVersionInfo.GetVersionInfo(exe).FileVersion;
            using (RegistryKey clave = Registry.CurrentUser.CreateSubKey(Registro + @"\" + id)) {
                clave.SetValue("DisplayName", nombre);
                clave.SetValue("DisplayVersion", version);
                clave.SetValue("Publisher", "RenroNia");
                clave.SetValue("InstallLocation", raiz);
                clave.SetValue("DisplayIcon", exe + ",0");
                clave.SetValue("UninstallString", Base.Q(Path.Combine(raiz, Desinstalador)));
                // These DWORD flags hide the modify and repair actions for this entry in the
                // Windows programs list.
                clave.SetValue("NoModify", 1, RegistryValueKind.DWord);
                clave.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
            foreach (string carpeta in CarpetasAccesos()) {
                Directory.CreateDirectory(carpeta);
                string archivo = Path.Combine(carpeta, nombre + ".lnk");
                // When a shortcut with the same name already points to another install, a suffix
                // is added: the first 8 hex digits of the instance GUID, found after the
                // "RenroNia-" prefix at index 9.
                if (File.Exists(archivo) && !ApuntaA(archivo, exe)) archivo = Path.Combine(carpeta, nombre + " (" + id.Substring(9, 8) + ").lnk");
                CrearAcceso(archivo, exe, raiz, exe + ",0");
            }
        }

        /// <summary>
        /// Deletes the uninstall subkey only when its InstallLocation equals raiz, ignoring case,
        /// so an entry with the same id for another folder is kept. Then it deletes every .lnk
        /// starting with the program name whose target is this root's exe, which also covers the
        /// suffixed names Registrar may create.
        /// </summary>
        public static void QuitarRegistro(string raiz, Dictionary<string, object> config) {
            string id = "RenroNia-" + Guid.Parse(Base.Str(config, "instancia")).ToString();
            using (RegistryKey clave = Registry.CurrentUser.OpenSubKey(Registro, true)) {
                if (clave != null) {
                    bool corresponde;
                    using (RegistryKey propia = clave.OpenSubKey(id)) {
                        corresponde = propia != null && Iguales(Convert.ToString(propia.GetValue("InstallLocation")), raiz);
                    }
                    // With false as the second argument, a subkey that has vanished in the
                    // meantime does not throw.
                    if (corresponde) clave.DeleteSubKeyTree(id, false);
                }
            }
            string exe = Path.Combine(raiz, "RenroNia.exe");
            foreach (string carpeta in CarpetasAccesos())
                if (Directory.Exists(carpeta))
                    foreach (string acceso in Directory.EnumerateFiles(carpeta, "RenroNia*.lnk"))
                        if (ApuntaA(acceso, exe)) File.Delete(acceso);
        }

        static bool Iguales(string una, string otra) { return string.Equals(una, otra, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// The program's Start-menu Programs subfolder and the user's desktop; Registrar creates
        /// both, and QuitarRegistro only scans those that exist.
        /// </summary>
        internal static string[] CarpetasAccesos() { return new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "RenroNia"), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) }; }
        /// <summary>
        /// Uses the WScript.Shell COM object; CreateShortcut loads an existing .lnk or starts a new
        /// one, and writes nothing until Save.
        /// </summary>
        internal static object Acceso(string archivo) {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            return shell.CreateShortcut(archivo);
        }

        /// <summary>
        /// A missing file yields an empty TargetPath, so the result is false rather than an
        /// exception.
        /// </summary>
        internal static bool ApuntaA(string archivo, string exe) {
            dynamic acceso = Acceso(archivo);
            return Iguales(Convert.ToString(acceso.TargetPath), exe);
        }

        static void CrearAcceso(string archivo, string exe, string raiz, string icono) {
            dynamic acceso = Acceso(archivo);
            acceso.TargetPath = exe; acceso.WorkingDirectory = raiz; acceso.IconLocation = icono; acceso.Save();
        }
    }

    internal static class InstallCore {
        /// <summary>
        /// Raiz runs before the lock, so an invalid folder fails without creating a mutex. The
        /// finally releases the mutex even when Instalar throws, and the caller receives the
        /// normalised root.
        /// </summary>
        public static string Run(string destino, bool pruebas, bool autoinicio, Dictionary<string, object> opciones, Action<string> progreso) {
            string raiz = Mantenimiento.Raiz(destino);
            using (Mutex candado = Mantenimiento.Candado(raiz)) {
                try { return Instalar(raiz, pruebas, autoinicio, opciones, progreso); }
                finally { candado.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Runs in a fixed order: validate the folder and config, check ports, back up and stop an
        /// existing install, check protected paths for links, configure, copy changed files, record
        /// hashes, start and stop the services, then register. Every check up to the port loop
        /// throws before anything in the folder is written.
        /// </summary>
        static string Instalar(string raiz, bool pruebas, bool autoinicio, Dictionary<string, object> opciones, Action<string> progreso) {
            string configPath = Mantenimiento.RutaPrograma(raiz, "config/instalacion.json");
            bool hayInstalacion = File.Exists(configPath);
            // A non-empty folder is accepted only when it already holds this program's install
            // config.
            if (Directory.Exists(raiz) && Directory.GetFileSystemEntries(raiz).Length > 0 && !hayInstalacion)
                throw new InvalidOperationException("La carpeta tiene archivos de otra instalación. Elige una carpeta vacía.");
            string empresaPath = Path.Combine(raiz, "config", "empresa.json");
            // An existing empresa.json must declare protocolo 3 or 4; any other value stops the
            // update.
            if (File.Exists(empresaPath) && Base.Num(Base.Read(empresaPath), "protocolo") != 3 && Base.Num(Base.Read(empresaPath), "protocolo") != 4)
                throw new InvalidOperationException("Esta carpeta usa la sincronización anterior. No se modificó. Cierra y sincroniza esa versión antes de actualizar el hosting; para probar la edición por sucursales elige una carpeta nueva.");
            var config = hayInstalacion ? Base.Read(configPath) : Base.NewConfig(pruebas, autoinicio);
            if (Base.Flag(config, "pruebas") != pruebas) throw new InvalidOperationException("Esta carpeta pertenece a otro modo de RenroNia. Elige otra carpeta.");
            // An existing install must point at the expected cloud address after trimming a
            // trailing slash. The only exception is nube_prueba set with a loopback URL; a
            // malformed URL throws in the Uri constructor.
            if (hayInstalacion && Base.Str(config, "nube").TrimEnd('/') != "https://nube-pos.example") {
                if (!Base.Flag(config, "nube_prueba") || !new Uri(Base.Str(config, "nube")).IsLoopback)
                    throw new InvalidOperationException("Esta instalación pertenece al servidor anterior. No se modificó. Instala RenroNia de nube-pos.example en otra carpeta; la migración de un negocio debe prepararse por separado.");
            }
            // Parsed only so a non-GUID instancia throws now, before any changes; Registrar parses
            // it again later.
            Guid.Parse(Base.Str(config, "instancia"));
            // Caller options apply only to new installs; an update keeps its saved values.
            if (!hayInstalacion) foreach (var opcion in opciones) config[opcion.Key] = opcion.Value;
            var puertos = new HashSet<int>();
            // For example 8080, 3307, 8080 fails on the duplicate because HashSet.Add returns
            // false, and 80 fails the range check.
            foreach (string clave in new[] { "puerto_web", "puerto_db", "puerto_bot" }) {
                int puerto = Base.Num(config, clave);
                if (puerto < 1024 || puerto > 65535 || !puertos.Add(puerto)) throw new InvalidOperationException("Selecciona tres puertos locales diferentes, entre 1024 y 65535.");
            }
            if (hayInstalacion) {
                progreso("Cerrando la instalación anterior de forma segura…");
                // The database is backed up only when the install is marked complete, php.exe
                // exists and Base.Port reports the database port as in use.
                if (Base.Flag(config, "instalada") && File.Exists(Path.Combine(raiz, "engine/php/php.exe")) && Base.Port(Base.Num(config, "puerto_db"))) {
                    progreso("Creando respaldo de la base existente…");
                    RespaldarInstalacion(raiz);
                }
                Mantenimiento.CerrarInstancia(raiz, config);
            } else {
                foreach (int puerto in puertos)
                    if (Base.Port(puerto)) throw new InvalidOperationException("El puerto " + puerto + " está ocupado. Elige una instalación con puertos disponibles.");
            }

            progreso("Preparando la instalación y verificando el paquete…");
            // These data, config and secret paths are checked for links before Base.Configure or
            // the copy loop writes anything.
            foreach (string protegida in new[] { "app/storage", "config", "data/mysql", "data/sesiones", "data/whatsapp", "data/browser", "logs", "respaldos" })
                Mantenimiento.ValidarEnlaces(Path.Combine(raiz, protegida));
            foreach (string secreta in new[] { "administracion.key", "instalacion.json.tmp", "cacert.pem", "mysql.ini", "php.ini", "httpd.conf" })
                Mantenimiento.ValidarEnlaces(Path.Combine(raiz, "config", secreta));
            Base.Configure(raiz, config);
            // The upload folders are created here because EsComponente excludes them, so the
            // package never creates them.
            foreach (string media in new[] { "app/public/assets/uploads", "app/public/uploads", "app/uploads" }) {
                string carpeta = Path.Combine(raiz, media);
                Mantenimiento.ValidarEnlaces(carpeta);
                Directory.CreateDirectory(carpeta);
            }
            string manifestPath = Mantenimiento.RutaPrograma(raiz, Mantenimiento.Manifest);
            // The previous manifest is loaded so that entries the new package no longer lists stay
            // recorded; only keys present in the new manifest are overwritten.
            var huellas = File.Exists(manifestPath)
                ? Base.Json.Deserialize<Dictionary<string, string>>(File.ReadAllText(manifestPath))
                : new Dictionary<string, string>();
            // Replaced files are kept here under their package-relative path. The timestamp plus 8
            // hex digits of a new GUID keeps runs apart, and the folder only appears when some
            // file is actually replaced.
            string respaldos = Path.Combine(raiz, "respaldos", "reparacion-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            using (Stream recursos = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            using (var zip = new ZipArchive(recursos, ZipArchiveMode.Read)) {
                var entradaManifest = zip.GetEntry("manifest.json");
                if (entradaManifest == null) throw new InvalidOperationException("El instalador está incompleto.");
                Dictionary<string, string> nuevas;
                using (var lector = new StreamReader(entradaManifest.Open())) nuevas = Base.Json.Deserialize<Dictionary<string, string>>(lector.ReadToEnd());
                if (!nuevas.ContainsKey(Mantenimiento.Desinstalador)) throw new InvalidOperationException("Falta el desinstalador.");
                int recorridos = 0;
                foreach (var componente in nuevas) {
                    // Reports progress every 100 entries, for example at 100 and 200 of the total.
                    if (++recorridos % 100 == 0) progreso("Instalando componentes… " + recorridos + " / " + nuevas.Count);
                    if (!Mantenimiento.EsComponente(componente.Key) && componente.Key != Mantenimiento.Desinstalador)
                        throw new InvalidOperationException("El paquete contiene datos que no corresponden al programa.");
                    string destino = Mantenimiento.RutaPrograma(raiz, componente.Key);
                    // A file is rewritten only when it is missing or its hash differs, so
                    // unchanged files are not touched.
                    if (!File.Exists(destino) || Base.Sha(destino) != componente.Value) {
                        var entrada = zip.GetEntry(componente.Key);
                        if (entrada == null) throw new InvalidOperationException("Falta " + componente.Key);
                        CopiarComponente(entrada, destino, componente.Value, Path.Combine(respaldos, componente.Key));
                    }
                    // The uninstaller is copied but not recorded, because it is not a component.
                    if (Mantenimiento.EsComponente(componente.Key)) huellas[componente.Key] = componente.Value;
                }
            }
            // The manifest is written only after every entry has been copied or verified.
            Base.Write(manifestPath, huellas);
            var motors = new Motors(raiz);
            try {
                // A completed install is started, while a new one is initialised. The finally
                // stops a fresh Motors instance so the services are not left running when this
                // step fails.
                if (Base.Flag(config, "instalada")) motors.Start(progreso); else motors.Init(progreso);
            } finally {
                progreso("Cerrando los servicios de instalación…"); new Motors(raiz).Stop();
            }
            // Uses the same crear_accesos rule as Registrar: a missing key means enabled.
            if (!config.ContainsKey("crear_accesos") || Base.Flag(config, "crear_accesos")) Base.AutoStart(raiz, autoinicio);
            Mantenimiento.Registrar(raiz, config);
            progreso(hayInstalacion ? "Actualización terminada. Puedes abrir RenroNia." : "Instalación terminada. Abre RenroNia para vincular tu negocio.");
            return raiz;
        }

        /// <summary>
        /// Copies tareas/respaldar.php under a random name, verified against the package manifest
        /// hash, and runs it through Base.Php. The finally deletes that copy whether or not the run
        /// succeeded. Because the respaldo argument is null, CopiarComponente refuses to overwrite
        /// an existing file at that name.
        /// </summary>
        static void RespaldarInstalacion(string raiz) {
            string nombre = "respaldo-instalador-" + Guid.NewGuid().ToString("N") + ".php";
            string destino = Mantenimiento.RutaPrograma(raiz, "tareas/" + nombre);
            try {
                using (var recursos = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
                using (var zip = new ZipArchive(recursos, ZipArchiveMode.Read)) {
                    var entradaManifest = zip.GetEntry("manifest.json");
                    var entrada = zip.GetEntry("tareas/respaldar.php");
                    if (entradaManifest == null || entrada == null) throw new InvalidOperationException("Falta la herramienta de respaldo del instalador.");
                    Dictionary<string, string> huellas;
                    using (var lector = new StreamReader(entradaManifest.Open())) huellas = Base.Json.Deserialize<Dictionary<string, string>>(lector.ReadToEnd());
                    CopiarComponente(entrada, destino, huellas["tareas/respaldar.php"], null);
                }
                Base.Php(raiz, nombre, 120000);
            } finally {
                if (File.Exists(destino)) File.Delete(destino);
            }
        }

        /// <summary>
        /// Streams the entry to a unique temp file beside destino and checks its hash before
        /// destino is touched. An existing destino is swapped in with File.Replace, which keeps the
        /// old file at respaldo; with no respaldo, an existing destino is an error. A new file is
        /// simply moved into place. After a successful replace or move the temp file is gone, and
        /// the finally deletes it after a failure.
        /// </summary>
        static void CopiarComponente(ZipArchiveEntry entrada, string destino, string huella, string respaldo) {
            Directory.CreateDirectory(Path.GetDirectoryName(destino));
            string temporal = destino + ".instalando-" + Guid.NewGuid().ToString("N");
            try {
                using (var lector = entrada.Open())
                using (var escritor = new FileStream(temporal, FileMode.CreateNew, FileAccess.Write)) lector.CopyTo(escritor);
                if (Base.Sha(temporal) != huella) throw new InvalidOperationException("Archivo incompleto: " + entrada.FullName);
                if (File.Exists(destino)) {
                    if (respaldo == null) throw new IOException("El destino temporal ya existe.");
                    Mantenimiento.ValidarEnlaces(respaldo);
                    Directory.CreateDirectory(Path.GetDirectoryName(respaldo));
                    File.Replace(temporal, destino, respaldo);
                } else {
                    File.Move(temporal, destino);
                }
            } finally {
                if (File.Exists(temporal)) File.Delete(temporal);
            }
        }
    }
}
