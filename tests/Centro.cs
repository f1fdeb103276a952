/*
 * xUnit tests that drive one installed root through the calls EquipoForm makes: starting and
 * stopping Motors, health checks, PHP tasks run through Base.Php, the autostart Run value and the
 * appearance files. The Instalada fixture installs once for the class with Equipo.InstalarNueva
 * and removes the root with Equipo.Limpiar at the end. Every test therefore shares the same root
 * and services. Each test calls Iniciar first, whatever state an earlier test left.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace Renrivia {
    /// <summary>One installed root for the control centre's tests, stopped and removed at the end.</summary>
    public class Instalada : IDisposable {
        public string Raiz; public int[] Puertos;
        public Instalada() { Raiz = Equipo.InstalarNueva(out Puertos); }
        public void Dispose() { Equipo.Limpiar(Raiz); }
    }

    /// <summary>The control centre's work, through the calls that EquipoForm makes.</summary>
    public class Centro : IClassFixture<Instalada> {
        readonly string raiz; readonly int[] puertos;
        public Centro(Instalada instalada) { raiz = instalada.Raiz; puertos = instalada.Puertos; }
        /// <summary>
        /// Progress messages are discarded. RecuperaElServidorPerdido shows that a second Start
        /// brings back a service whose process was killed.
        /// </summary>
        Motors Iniciar() { var motores = new Motors(raiz); motores.Start(s => { }); return motores; }

        [Fact]
        public void IniciaVinculaYSincroniza() {
            Iniciar();
            var estado = Base.Health(raiz);
            // A fresh installation is not yet activated and has nothing pending.
            Assert.False(Base.Flag(estado, "activado"));
            Assert.Equal(0, Base.Num(estado, "pendientes"));
            using (var web = new WebClient { Encoding = Encoding.UTF8 }) {
                string url = Base.WebUrl(Base.Read(Path.Combine(raiz, "config/instalacion.json")));
                // The first post sends an empty name and must get the prompt back. The form
                // content type header is only set for the second post.
                Assert.Contains("Escribe el nombre", web.UploadString(url, "nombre="));
                web.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                // %C3%AD is the UTF-8 percent-encoding of "í", so the stored company reads "Bodega
                // Lucía".
                Assert.Contains("Negocio vinculado", web.UploadString(url, "nombre=Bodega+Luc%C3%ADa"));
            }
            estado = Base.Health(raiz);
            Assert.Equal("Bodega Lucía", Base.Str(estado, "empresa"));
            // Linking leaves one pending item. Running sincronizar.php brings the count back to 0,
            // both in its own reply and in Health.
            Assert.Equal(1, Base.Num(estado, "pendientes"));
            var envio = Base.Json.Deserialize<Dictionary<string, object>>(Base.Php(raiz, "sincronizar.php", 95000));
            Assert.Equal(0, Base.Num(envio, "pendientes"));
            Assert.Equal(0, Base.Num(Base.Health(raiz), "pendientes"));
        }

        [Fact]
        public void CreaRespaldo() {
            Iniciar();
            var respaldo = Base.Json.Deserialize<Dictionary<string, object>>(Base.Php(raiz, "respaldar.php", 120000));
            Assert.Contains("CREATE TABLE `empresa`", File.ReadAllText(Path.Combine(raiz, "respaldos", Base.Str(respaldo, "archivo"))));
        }

        [Fact]
        public void RecuperaElServidorPerdido() {
            Iniciar();
            // procesos.json maps each service name to a dictionary holding its "pid".
            var procesos = (Dictionary<string, object>)Base.Read(Path.Combine(raiz, "data/procesos.json"))["apache"];
            using (var apache = Process.GetProcessById(Convert.ToInt32(procesos["pid"]))) { apache.Kill(); apache.WaitForExit(5000); }
            // With apache killed, Health fails with a WebException. The following Iniciar must
            // restore it until Health reports ok.
            Assert.ThrowsAny<WebException>(() => Base.Health(raiz));
            Iniciar();
            Assert.True(Base.Flag(Base.Health(raiz), "ok"));
        }

        [Fact]
        public void DetieneYRechazaLoAjeno() {
            // Another program on the web port answers for another installation.
            string archivo = Path.Combine(raiz, "config/instalacion.json"), original = File.ReadAllText(archivo);
            // A port that nothing answers on and that is not among the installation's three.
            int ajeno = Equipo.Puertos()[0];
            // The config now points the web port at a listener that answers ok with a random
            // instancia. Health must refuse it as "no corresponde". The original file is restored
            // in the finally block.
            var otra = Base.Read(archivo); otra["puerto_web"] = ajeno; Base.Write(archivo, otra);
            var servidor = new HttpListener(); servidor.Prefixes.Add("http://127.0.0.1:" + ajeno + "/"); servidor.Start();
            // The callback serves only the first request, which is the one Health makes.
            servidor.BeginGetContext(r => { var c = servidor.EndGetContext(r); var json = Encoding.UTF8.GetBytes("{\"ok\":true,\"instancia\":\"" + Guid.NewGuid() + "\"}"); c.Response.OutputStream.Write(json, 0, json.Length); c.Response.Close(); }, null);
            try { Assert.Contains("no corresponde", Assert.ThrowsAny<Exception>(() => Base.Health(raiz)).Message); }
            finally { servidor.Close(); File.WriteAllText(archivo, original); }
            Iniciar().Stop();
            Equipo.Cerrados(puertos);
            // After Stop all three ports are closed, so WaitHealth with 1 fails with "no terminó
            // de iniciar".
            Assert.Contains("no terminó de iniciar", Assert.Throws<InvalidOperationException>(() => Base.WaitHealth(raiz, 1)).Message);
            // Our own database, still starting: its process is alive and its port closed.
            using (var iniciando = Process.Start(new ProcessStartInfo(Path.Combine(raiz, "engine/php/php.exe"), "-n -r \"sleep(30);\"") { UseShellExecute = false })) {
                // The pause lets the process start before StartTime is read.
                System.Threading.Thread.Sleep(1500);
                Base.Write(Path.Combine(raiz, "data/procesos.json"), new Dictionary<string, object> { { "mysql", new Dictionary<string, object> { { "pid", iniciando.Id }, { "inicio", iniciando.StartTime.ToUniversalTime().Ticks } } } });
                try { Assert.Contains("La base está iniciando", Assert.ThrowsAny<Exception>(() => new Motors(raiz).Start(s => { })).Message); }
                finally { iniciando.Kill(); }
            }
        }

        [Fact]
        public void IniciarConElEquipo() {
            // The Run value name is "RenroNia-" followed by the instancia.
            string nombre = "RenroNia-" + Base.Str(Base.Read(Path.Combine(raiz, "config/instalacion.json")), "instancia");
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            Base.AutoStart(raiz, true);
            // The value is the quoted path of RenroNia.exe followed by `--inicio`. AutoStart also
            // records the choice as "autoinicio" in instalacion.json.
            using (var clave = Registry.CurrentUser.OpenSubKey(run)) Assert.Equal(Base.Q(Path.Combine(raiz, "RenroNia.exe")) + " --inicio", clave.GetValue(nombre));
            Assert.True(Base.Flag(Base.Read(Path.Combine(raiz, "config/instalacion.json")), "autoinicio"));
            Base.AutoStart(raiz, false);
            using (var clave = Registry.CurrentUser.OpenSubKey(run)) Assert.Null(clave.GetValue(nombre));
            Assert.False(Base.Flag(Base.Read(Path.Combine(raiz, "config/instalacion.json")), "autoinicio"));
        }

        [Fact]
        public void AparienciaDelEquipo() {
            // With no apariencia-equipo.json, Leer returns an empty dictionary.
            Assert.Empty(Apariencia.Leer(raiz));
            string ico = Path.Combine(raiz, "config/apariencia-equipo.ico");
            Base.Write(Path.Combine(raiz, "config/apariencia-equipo.json"), new Dictionary<string, object> { { "icono_logo", true } });
            // The program's own icon is saved as the appearance .ico for CargarIcono to read.
            using (var propio = Icon.ExtractAssociatedIcon(Path.Combine(raiz, "RenroNia.exe"))) using (var archivo = File.Create(ico)) propio.Save(archivo);
            Assert.True(Base.Flag(Apariencia.Leer(raiz), "icono_logo"));
            using (var icono = Apariencia.CargarIcono(ico)) {
                // Deleting the file while the icon is still in use shows that CargarIcono keeps no
                // handle on it.
                File.Delete(ico);
                Assert.True(icono.Width > 0);
            }
            File.Delete(Path.Combine(raiz, "config/apariencia-equipo.json"));
        }
    }
}
