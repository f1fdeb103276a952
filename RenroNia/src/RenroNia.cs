/*
 * Sets up and runs a self-contained local stack for one installation under one root folder: a
 * MySQL server, Apache with PHP, an optional Node WhatsApp service and an optional PHP display
 * server on the local network. Base.NewConfig and Base.Configure produce config/instalacion.json,
 * private data folders, an admin key and the mysql.ini, php.ini and httpd.conf files, which bind
 * the database and web server to 127.0.0.1. Motors reads that config once. Its Init creates the
 * database and then calls Start, which brings services up in order (database, PHP migration and
 * check tasks, Apache plus a health check, then the bot) and throws at the first required step
 * that fails. Each process started through Launch is recorded by PID and start time in
 * data/procesos.json, and Stop and the display code act only on processes that still match that
 * record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Renrivia {
/// <summary>
/// Stateless helpers shared by Motors: JSON files, config lookups, process execution, port and
/// health probes, and generation of the installation's config files.
/// </summary>
public static class Base {
    /// <summary>
    /// Raising MaxJsonLength to int.MaxValue lifts the serializer's default size cap, so large
    /// config or state files don't fail to serialize or parse.
    /// </summary>
    public static JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    /// <summary>
    /// Expects a JSON object at the top level and throws if the file is missing.
    /// </summary>
    public static Dictionary<string,object> Read(string file) { return Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(file, Encoding.UTF8)); }
    /// <summary>
    /// The value is written to a sibling .tmp file first and then swapped in with File.Replace, or
    /// File.Move the first time. A crash mid-write therefore leaves the old file intact rather than
    /// a truncated one.
    /// </summary>
    public static void Write(string file, object value) { Directory.CreateDirectory(Path.GetDirectoryName(file)); var tmp = file + ".tmp"; File.WriteAllText(tmp, Json.Serialize(value), new UTF8Encoding(false)); if (File.Exists(file)) File.Replace(tmp, file, null); else File.Move(tmp, file); }
    /// <summary>
    /// Str and Num index the dictionary directly, so a missing key throws KeyNotFoundException,
    /// unlike Flag, which treats a missing key as false.
    /// </summary>
    public static string Str(Dictionary<string,object> c,string k){ return Convert.ToString(c[k]); }
    public static int Num(Dictionary<string,object> c,string k){ return Convert.ToInt32(c[k]); }
    public static bool Flag(Dictionary<string,object> c,string k){ return c.ContainsKey(k) && Convert.ToBoolean(c[k]); }
    public static string Q(string s){ return "\"" + s.Replace("\"", "\\\"") + "\""; }
    /// <summary>
    /// Turns 32 random bytes from the cryptographic RNG into 64 lowercase hex characters.
    /// </summary>
    public static string NewSecret(){ var b=new byte[32]; using(var rng=RandomNumberGenerator.Create()) rng.GetBytes(b); return BitConverter.ToString(b).Replace("-","").ToLowerInvariant(); }
    public static string Forward(string s){ return s.Replace('\\', '/'); }
    public static string Sha(string file){ using(var f=File.OpenRead(file)) using(var h=SHA256.Create()) return BitConverter.ToString(h.ComputeHash(f)).Replace("-","" ).ToLowerInvariant(); }
    /// <summary>
    /// Counts the port as open only if a loopback TCP connect completes within 200 ms. Any
    /// exception, such as a refused connection, yields false.
    /// </summary>
    public static bool Port(int port){ try { using(var c=new TcpClient()){ var r=c.BeginConnect("127.0.0.1",port,null,null); if(!r.AsyncWaitHandle.WaitOne(200)) return false; c.EndConnect(r); return true; } } catch { return false; } }
    /// <summary>
    /// Each round costs up to about 400 ms: a probe of up to 200 ms plus a 200 ms sleep. Reaching
    /// the deadline throws instead of returning false.
    /// </summary>
    public static void WaitPort(int port,int seconds){ var end=DateTime.UtcNow.AddSeconds(seconds); while(DateTime.UtcNow<end){ if(Port(port)) return; Thread.Sleep(200);} throw new Exception("El puerto "+port+" no respondió. Revisa los registros del equipo."); }
    /// <summary>
    /// Inheritance is cut off and no inherited rules are copied. Only the current user, SYSTEM and
    /// Administrators get access, and it applies to all children. Unix (Mono) has no Windows ACLs:
    /// there the folder is only created.
    /// </summary>
    public static void PrivateFolder(string dir){ Directory.CreateDirectory(dir); if(Environment.OSVersion.Platform==PlatformID.Unix) return; var acl=new DirectorySecurity(); acl.SetAccessRuleProtection(true,false); var inherit=InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit; foreach(var sid in new[]{WindowsIdentity.GetCurrent().User,new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null)}) acl.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,inherit,PropagationFlags.None,AccessControlType.Allow)); new DirectoryInfo(dir).SetAccessControl(acl); }
    /// <summary>
    /// Replaces the stored values of clave_db and secreto_local wherever they appear, so child
    /// output written by Motors.Log doesn't carry them.
    /// </summary>
    public static string CleanLog(string text,Dictionary<string,object> cfg){ foreach(var k in new[]{"clave_db","secreto_local"}) if(cfg.ContainsKey(k)) text=text.Replace(Str(cfg,k),"[oculto]"); return text; }
    /// <summary>
    /// Both output streams are read asynchronously before waiting. Otherwise a child that fills one
    /// pipe buffer would block and hit the timeout. On timeout the child is killed and an exception
    /// thrown. A nonzero exit code throws with stderr followed by stdout as the message.
    /// </summary>
    public static string Exec(string file,string args,string work,int timeout,Dictionary<string,string> env){ var info=new ProcessStartInfo(file,args){WorkingDirectory=work,UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,RedirectStandardOutput=true,RedirectStandardError=true}; if(env!=null) foreach(var item in env) info.EnvironmentVariables[item.Key]=item.Value; using(var p=new Process()){ p.StartInfo=info; p.Start(); var outTask=p.StandardOutput.ReadToEndAsync(); var errTask=p.StandardError.ReadToEndAsync(); if(!p.WaitForExit(timeout)){try{p.Kill();}catch{} throw new Exception("La comprobación tardó demasiado: "+Path.GetFileName(file));} var output=outTask.Result; var err=errTask.Result; if(p.ExitCode!=0) throw new Exception(Path.GetFileName(file)+": "+(err+output).Trim()); return output; } }
    /// <summary>
    /// Runs a script from tareas with the bundled PHP and the generated php.ini, using root as the
    /// working directory. Failures surface as Exec exceptions.
    /// </summary>
    public static string Php(string root,string task,int timeout){ return Exec(Path.Combine(root,"engine/php/php.exe"),"-c "+Q(Path.Combine(root,"config/php.ini"))+" "+Q(Path.Combine(root,"tareas/"+task)),root,timeout,null); }
    /// <summary>
    /// Proves that the server on puerto_web belongs to this installation. The request carries
    /// secreto_local in a header, and the reply must be a 200 with ok true and an instancia equal
    /// to this config's. A 200 with ok true but no instancia key throws KeyNotFoundException from
    /// Str.
    /// </summary>
    public static Dictionary<string,object> Health(string root){ var cfg=Read(Path.Combine(root,"config/instalacion.json")); var request=(HttpWebRequest)WebRequest.Create("http://127.0.0.1:"+Num(cfg,"puerto_web")+"/nexuspos/public/estado_escritorio.php"); request.AllowAutoRedirect=false; request.Timeout=4000; request.ReadWriteTimeout=5000; request.Headers["X-Renrivia-Instancia"]=Str(cfg,"secreto_local"); using(var resp=(HttpWebResponse)request.GetResponse()) using(var reader=new StreamReader(resp.GetResponseStream())){ if(resp.StatusCode!=HttpStatusCode.OK) throw new InvalidOperationException("El servidor no corresponde a esta instalación."); var data=Json.Deserialize<Dictionary<string,object>>(reader.ReadToEnd()); if(!Flag(data,"ok") || Str(data,"instancia")!=Str(cfg,"instancia")) throw new Exception("El servidor no corresponde a esta instalación."); return data; } }
    /// <summary>
    /// A failed connection, with no response, or a 503 retries every 600 ms until the deadline. Any
    /// other HTTP error status is rethrown at once. Non-web exceptions from Health, such as an
    /// instance mismatch, are never caught here.
    /// </summary>
    public static void WaitHealth(string root,int seconds){ var end=DateTime.UtcNow.AddSeconds(seconds); WebException last=null; do{ try{Health(root);return;}catch(WebException ex){using(var resp=ex.Response as HttpWebResponse){if(resp!=null && resp.StatusCode!=HttpStatusCode.ServiceUnavailable) throw; last=ex;}}Thread.Sleep(600);}while(DateTime.UtcNow<end); throw new InvalidOperationException("El servidor local no terminó de iniciar. Revisa sus registros.",last); }
    public static string WebUrl(Dictionary<string,object> cfg){ return "http://127.0.0.1:"+Num(cfg,"puerto_web")+"/nexuspos/public/login.php"; }
    /// <summary>
    /// The Run value name includes the instance GUID, so separate installations don't overwrite
    /// each other's entry. Deleting passes false, so a missing value doesn't throw. The flag is
    /// then saved back to instalacion.json.
    /// </summary>
    public static void AutoStart(string root,bool yes){ var cfg=Read(Path.Combine(root,"config/instalacion.json")); var name="RenroNia-"+Str(cfg,"instancia"); using(var key=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")){ if(yes) key.SetValue(name,Q(Path.Combine(root,"RenroNia.exe"))+" --inicio"); else key.DeleteValue(name,false); } cfg["autoinicio"]=yes; Write(Path.Combine(root,"config/instalacion.json"),cfg); }
    /// <summary>
    /// Exports the Root and intermediate CA stores of both the user and the machine as one PEM
    /// bundle, which php.ini hands to curl and openssl. The thumbprint set keeps a certificate
    /// present in several stores from being written twice.
    /// </summary>
    public static void Certificates(string root){ var pem=new StringBuilder(); var names=new HashSet<string>(); foreach(var location in new[]{StoreLocation.CurrentUser,StoreLocation.LocalMachine}) foreach(var name in new[]{StoreName.Root,StoreName.CertificateAuthority}) using(var store=new X509Store(name,location)){ store.Open(OpenFlags.ReadOnly); foreach(var cert in store.Certificates) if(names.Add(cert.Thumbprint)){ pem.AppendLine("-----BEGIN CERTIFICATE-----"); pem.AppendLine(Convert.ToBase64String(cert.RawData,Base64FormattingOptions.InsertLineBreaks)); pem.AppendLine("-----END CERTIFICATE-----"); } } File.WriteAllText(Path.Combine(root,"config/cacert.pem"),pem.ToString(),Encoding.ASCII); }
    /// <summary>
    /// Every call yields a fresh instance GUID and two fresh secrets. The ports are fixed defaults,
    /// and instalada stays false until Motors.Init completes.
    /// </summary>
    public static Dictionary<string,object> NewConfig(bool test,bool auto){ return new Dictionary<string,object>{ {"instancia",Guid.NewGuid().ToString()},{"puerto_web",44871},{"puerto_db",44872},{"puerto_bot",44873},{"pruebas",test},{"autoinicio",auto},{"nube","https://nube-pos.example"},{"nube_prueba",false},{"clave_db",NewSecret()},{"secreto_local",NewSecret()},{"instalada",false} }; }
    public static void Configure(string root,Dictionary<string,object> c){
        // administracion.key is written only if absent. Re-running Configure therefore keeps the
        // database root password that Init used and that Stop passes to mysqladmin.
        foreach(var item in new[]{"app/storage","config","data/mysql","data/sesiones","data/whatsapp","data/browser","logs","respaldos"}) PrivateFolder(Path.Combine(root,item)); Write(Path.Combine(root,"config/instalacion.json"),c); if(!File.Exists(Path.Combine(root,"config/administracion.key"))) File.WriteAllText(Path.Combine(root,"config/administracion.key"),NewSecret(),new UTF8Encoding(false)); Certificates(root);
        // Paths are written into the generated ini and conf files with forward slashes, e.g. C:\R
        // becomes C:/R.
        var b=Forward(root); var apache=b+"/engine/apache"; var php=b+"/engine/php";
        File.WriteAllText(Path.Combine(root,"config/mysql.ini"),"[mysqld]\r\nbasedir=\""+b+"/engine/mysql\"\r\ndatadir=\""+b+"/data/mysql\"\r\nport="+Num(c,"puerto_db")+"\r\nbind-address=127.0.0.1\r\ncharacter-set-server=utf8mb4\r\ncollation-server=utf8mb4_general_ci\r\ndefault-time-zone=-05:00\r\nmax_allowed_packet=64M\r\ninnodb_buffer_pool_size=128M\r\ninnodb_log_file_size=64M\r\nlog-error=\""+b+"/logs/base.log\"\r\npid-file=\""+b+"/logs/mysql.pid\"\r\n",new UTF8Encoding(false));
        // Sessions are stored in data/sesiones, which PrivateFolder restricted above. curl.cainfo
        // and openssl.cafile point at the bundle Certificates just wrote.
        var p=new StringBuilder("[PHP]\r\ndate.timezone=America/Lima\r\ndisplay_errors=Off\r\nlog_errors=On\r\nexpose_php=Off\r\nmemory_limit=256M\r\nmax_execution_time=120\r\nupload_max_filesize=20M\r\npost_max_size=24M\r\nmax_input_vars=10000\r\n"); p.AppendLine("extension_dir=\""+php+"/ext\""); foreach(var ext in new[]{"curl","fileinfo","gd","intl","mbstring","mysqli","openssl","pdo_mysql","zip"}) p.AppendLine("extension="+ext); p.AppendLine("error_log=\""+b+"/logs/php.log\""); p.AppendLine("auto_prepend_file=\""+b+"/app/config/InicioPHP.php\""); p.AppendLine("session.save_path=\""+b+"/data/sesiones\""); p.AppendLine("session.cookie_httponly=1"); p.AppendLine("session.cookie_samesite=Strict"); p.AppendLine("curl.cainfo=\""+b+"/config/cacert.pem\""); p.AppendLine("openssl.cafile=\""+b+"/config/cacert.pem\""); File.WriteAllText(Path.Combine(root,"config/php.ini"),p.ToString(),new UTF8Encoding(false));
        // Apache listens on loopback only. Access to / is denied by default, so only directories
        // granted later are served.
        var h=new StringBuilder(); h.AppendLine("ServerRoot \""+apache+"\""); h.AppendLine("Listen 127.0.0.1:"+Num(c,"puerto_web")); h.AppendLine("ServerName 127.0.0.1"); h.AppendLine("<Directory />\n AllowOverride None\n Require all denied\n</Directory>");
        h.AppendLine("AcceptFilter http none");
        h.AppendLine("EnableSendfile Off");
        h.AppendLine("EnableMMAP Off");
        foreach(var m in new[]{"authz_core","authz_host","dir","alias","mime","env","log_config","headers"}) h.AppendLine("LoadModule "+m+"_module modules/mod_"+m+".so");
        // PHPIniDir points at config, so the php.ini generated above is the one used. In the
        // "privado" log format, %U is the path without its query string, so query parameters never
        // reach accesos.log.
        h.AppendLine("LoadFile \""+php+"/php8ts.dll\""); h.AppendLine("LoadModule php_module \""+php+"/php8apache2_4.dll\""); h.AppendLine("PHPIniDir \""+b+"/config\""); h.AppendLine("PidFile \""+b+"/logs/apache.pid\""); h.AppendLine("ErrorLog \""+b+"/logs/servidor.log\""); h.AppendLine("LogFormat \"%h %t \\\"%m %U %H\\\" %>s %b\" privado"); h.AppendLine("CustomLog \""+b+"/logs/accesos.log\" privado"); h.AppendLine("TypesConfig conf/mime.types");
        // The app is reachable both at / and under the /nexuspos/ alias. Health and WebUrl use the
        // alias.
        h.AppendLine("DocumentRoot \""+b+"/app\""); h.AppendLine("Alias /nexuspos/ \""+b+"/app/\"");
        h.AppendLine("<Directory \""+b+"/app\">\n AllowOverride None\n Options -Indexes +FollowSymLinks\n Require all granted\n DirectoryIndex index.php\n</Directory>");
        // Apache applies more specific Directory sections after the app-wide grant, so these
        // subfolders stay denied even though app is granted.
        foreach(var privada in new[]{"config","models","views","storage","vendor","servicios"}) h.AppendLine("<Directory \""+b+"/app/"+privada+"\">\n Require all denied\n</Directory>");
        h.AppendLine("<FilesMatch \"\\.php$\">\n SetHandler application/x-httpd-php\n</FilesMatch>");
        // Case-insensitive: denies dotfiles, error_log and files with the listed extensions
        // anywhere in the app.
        h.AppendLine("<FilesMatch \"(?i)(^\\.|\\.(sql|pem|p12|pfx|key|ini|log|env|bak)$|^error_log$)\">\n Require all denied\n</FilesMatch>");
        // Stops PHP-type files in upload folders from being requested, with or without the
        // /nexuspos/ prefix.
        h.AppendLine("<LocationMatch \"^/(nexuspos/)?(uploads|public/(uploads|assets/uploads))/.*\\.(php|phtml|phar)$\">\n Require all denied\n</LocationMatch>");
        File.WriteAllText(Path.Combine(root,"config/httpd.conf"),h.ToString(),new UTF8Encoding(false));
    }
}

/// <summary>
/// Starts, checks and stops the services of one installation root. The config is read once in the
/// constructor, and ownership records are kept in pids.
/// </summary>
public class Motors {
    /// <summary>
    /// gate serializes appends to the log, because output callbacks from several child processes
    /// run on separate threads.
    /// </summary>
    string root; Dictionary<string,object> cfg; Dictionary<string,object> pids; object gate=new object();
    public Motors(string r){ root=r; cfg=Base.Read(Path.Combine(root,"config/instalacion.json")); var pidFile=Path.Combine(root,"data/procesos.json"); pids=File.Exists(pidFile)?Base.Read(pidFile):new Dictionary<string,object>(); }
    /// <summary>
    /// The "s" format gives a sortable local timestamp, e.g. 2000-01-02T03:04:05.
    /// </summary>
    public void Log(string msg){ lock(gate) File.AppendAllText(Path.Combine(root,"logs/escritorio.log"),DateTime.Now.ToString("s")+" "+Base.CleanLog(msg,cfg)+Environment.NewLine); }
    /// <summary>
    /// A recorded PID is trusted only if both the start time (UTC ticks) and the executable path
    /// match. The executable must also live under root. This stops a reused PID from some unrelated
    /// process being treated as ours and killed. Any failure, such as access denied or the process
    /// being gone, counts as "not ours". Mono on Linux derives the start time from the uptime, so
    /// two processes read it up to a few milliseconds apart: 100 ms of difference are allowed.
    /// </summary>
    Process Owned(string key){ try{ if(!pids.ContainsKey(key)) return null; var item=(Dictionary<string,object>)pids[key]; var p=Process.GetProcessById(Convert.ToInt32(item["pid"])); if(Math.Abs(p.StartTime.ToUniversalTime().Ticks-Convert.ToInt64(item["inicio"]))>TimeSpan.TicksPerMillisecond*100) return null; if(!p.MainModule.FileName.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) return null; return p; }catch{return null;} }
    /// <summary>
    /// Under Mono, WaitForExit returns at once for a process that another program started, so
    /// HasExited is polled instead.
    /// </summary>
    static void Esperar(Process p,int ms){ for(var fin=DateTime.UtcNow.AddMilliseconds(ms);!p.HasExited && DateTime.UtcNow<fin;) Thread.Sleep(100); }
    /// <summary>
    /// Stores the pid and UTC start ticks that Owned compares later. The whole map is rewritten on
    /// each launch.
    /// </summary>
    void Record(string key,Process p){ pids[key]=new Dictionary<string,object>{ {"pid",p.Id}, {"inicio",p.StartTime.ToUniversalTime().Ticks} }; Base.Write(Path.Combine(root,"data/procesos.json"),pids); }
    Process Launch(string key,string exe,string args,string work,Dictionary<string,string> env){
        var info=new ProcessStartInfo(exe,args){WorkingDirectory=work,UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,RedirectStandardError=true,RedirectStandardOutput=true};
        // Putting the bundled PHP and Apache folders first on PATH makes the children find those
        // executables and DLLs before any installed elsewhere.
        info.EnvironmentVariables["PATH"]=Path.Combine(root,"engine/php")+";"+Path.Combine(root,"engine/apache/bin")+";"+Environment.GetEnvironmentVariable("PATH");
        if(env!=null) foreach(var item in env) info.EnvironmentVariables[item.Key]=item.Value;
        var p=new Process{StartInfo=info};
        // Output from the display server is dropped; every other service's lines are logged with
        // their key as prefix.
        p.OutputDataReceived+=delegate(object s,DataReceivedEventArgs e){ if(e.Data!=null && key!="display") Log(key+": "+e.Data); };
        p.ErrorDataReceived+=delegate(object s,DataReceivedEventArgs e){ if(e.Data!=null && key!="display") Log(key+": "+e.Data); };
        // Recording happens immediately after Start so the process is owned even if later steps
        // fail. Asynchronous line reading keeps the redirected pipes from filling and stalling the
        // child.
        p.Start(); Record(key,p); p.BeginOutputReadLine(); p.BeginErrorReadLine(); return p;
    }
    /// <summary>
    /// Serves pantalla-red.php on the active network address only when the tablet flag is set, on
    /// puerto_web+3 (44874 with the default 44871). If the owned process already serves the
    /// recorded IP, it returns early. Otherwise it stops the old one, and launches nothing when
    /// there is no network or when Apariencia.Puerto already returns true for that address and
    /// port. After launch it polls up to 10 times, 120 ms apart, then writes display-red.json or
    /// stops the server.
    /// </summary>
    public void RefrescarPantalla(){ var archivo=Path.Combine(root,"config/display-red.json"); var tablet=Base.Flag(Apariencia.Leer(root),"tablet"); var red=tablet?Apariencia.RedActiva():null; Dictionary<string,object> actual=File.Exists(archivo)?Base.Read(archivo):null; var puerto=Base.Num(cfg,"puerto_web")+3; var proceso=Owned("display"); if(red!=null && proceso!=null && actual!=null && Base.Str(actual,"ip")==red.Address.ToString() && Apariencia.Puerto(red.Address,puerto)) return; DetenerPantalla(); if(red==null || Apariencia.Puerto(red.Address,puerto)) return; var work=Path.Combine(root,"app/servicios"); var args="-c "+Base.Q(Path.Combine(root,"config/php.ini"))+" -S "+red.Address+":"+puerto+" -t "+Base.Q(work)+" "+Base.Q(Path.Combine(work,"pantalla-red.php")); proceso=Launch("display",Path.Combine(root,"engine/php/php.exe"),args,work,null); for(var i=0;i<10 && !proceso.HasExited;i++){ if(Apariencia.Puerto(red.Address,puerto)){ Base.Write(archivo,new Dictionary<string,object>{{"ip",red.Address.ToString()},{"puerto",puerto},{"prefijo",Apariencia.Prefijo(red.IPv4Mask)}}); return; } Thread.Sleep(120); } DetenerPantalla(); }
    /// <summary>
    /// The JSON file is deleted before the kill so it never points at a stopped server.
    /// InvalidOperationException is caught for a process that exits on its own first.
    /// </summary>
    void DetenerPantalla(){ var archivo=Path.Combine(root,"config/display-red.json"); if(File.Exists(archivo)) File.Delete(archivo); var p=Owned("display"); if(p!=null)try{p.Kill();Esperar(p,3000);}catch(InvalidOperationException){} }
    public void Start(Action<string> status){
        // A closed port with a live owned mysqld means the database is still starting. Throwing
        // here avoids launching a second server on the same data folder.
        status("Comprobando la base local…"); int db=Base.Num(cfg,"puerto_db"); if(!Base.Port(db)){ if(Owned("mysql")!=null) throw new Exception("La base está iniciando. Espera y vuelve a comprobar."); Launch("mysql",Path.Combine(root,"engine/mysql/bin/mysqld.exe"),"--defaults-file="+Base.Q(Path.Combine(root,"config/mysql.ini"))+" --console",root,null); } Base.WaitPort(db,45);
        // The migration task gets two minutes and the check task 30 seconds. A nonzero exit from
        // either throws, and Start stops before the web server.
        status("Validando estructura y carpeta de datos…"); Base.Php(root,"migrar.php",120000); Base.Php(root,"comprobar.php",30000);
        // httpd -t checks the config syntax first, so a bad httpd.conf throws via Exec before
        // launch. -X runs Apache as a single foreground process, which is the one recorded. Health
        // must then confirm the instance within 55 seconds.
        status("Preparando el servidor del sistema…"); int web=Base.Num(cfg,"puerto_web"); if(!Base.Port(web)){ Base.Exec(Path.Combine(root,"engine/apache/bin/httpd.exe"),"-t -d "+Base.Q(Path.Combine(root,"engine/apache"))+" -f "+Base.Q(Path.Combine(root,"config/httpd.conf")),root,15000,null); Launch("apache",Path.Combine(root,"engine/apache/bin/httpd.exe"),"-X -d "+Base.Q(Path.Combine(root,"engine/apache"))+" -f "+Base.Q(Path.Combine(root,"config/httpd.conf")),root,null); } Base.WaitPort(web,25); Base.WaitHealth(root,55);
        // The bot is optional: any failure here is logged and Start continues. The Node one-liner
        // exits 0 only if the baileys package's default export is a function. AUTO_CONNECT is 1
        // only when saved credentials exist. An already open bot port skips all of this.
        status("Comprobando Node y el servicio WhatsApp…"); try{ if(!Base.Port(Base.Num(cfg,"puerto_bot"))){ Base.Exec(Path.Combine(root,"engine/node/node.exe"),"-e \"import('@whiskeysockets/baileys').then(b=>process.exit(typeof b.default==='function'?0:1)).catch(()=>process.exit(1))\"",Path.Combine(root,"engine/whatsapp"),20000,null); var env=new Dictionary<string,string>{{"RENRIVIA_PHP_EXE",Path.Combine(root,"engine/php/php.exe")},{"RENRIVIA_PHP_INI",Path.Combine(root,"config/php.ini")},{"RENRIVIA_WA_TASK",Path.Combine(root,"app/servicios/whatsapp_worker.php")},{"RENRIVIA_LOCAL_TOKEN",Base.Str(cfg,"secreto_local")},{"RENRIVIA_BOT_DATA",Path.Combine(root,"data/whatsapp")},{"RENRIVIA_BOT_PORT",Base.Str(cfg,"puerto_bot")},{"RENRIVIA_TEST_MODE",Base.Flag(cfg,"pruebas")?"1":"0"},{"RENRIVIA_AUTO_CONNECT",File.Exists(Path.Combine(root,"data/whatsapp/auth/creds.json"))?"1":"0"}}; Launch("bot",Path.Combine(root,"engine/node/node.exe"),Base.Q(Path.Combine(root,"engine/whatsapp/server.js")),Path.Combine(root,"engine/whatsapp"),env); Base.WaitPort(Base.Num(cfg,"puerto_bot"),20);} }catch(Exception ex){Log("WhatsApp opcional: "+ex.Message);}
        status("Sistema listo.");
    }
    /// <summary>
    /// The data folder is initialized only when its mysql system folder is missing, with the admin
    /// key as root password. Start then finds the database port open and doesn't relaunch it.
    /// instalada is saved as true only after Start returns, so any failure leaves it false.
    /// </summary>
    public void Init(Action<string> status){ status("Creando una base vacía exclusiva de esta instalación…"); var data=Path.Combine(root,"data/mysql"); if(!Directory.Exists(Path.Combine(data,"mysql"))){ var key=File.ReadAllText(Path.Combine(root,"config/administracion.key")).Trim(); Base.Exec(Path.Combine(root,"engine/mysql/bin/mysql_install_db.exe"),"--datadir="+Base.Q(data)+" --password="+key+" --port="+Base.Num(cfg,"puerto_db"),Path.Combine(root,"engine/mysql/bin"),120000,null);} if(!Base.Port(Base.Num(cfg,"puerto_db"))) Launch("mysql",Path.Combine(root,"engine/mysql/bin/mysqld.exe"),"--defaults-file="+Base.Q(Path.Combine(root,"config/mysql.ini"))+" --console",root,null); Base.WaitPort(Base.Num(cfg,"puerto_db"),45); status("Aplicando estructura limpia, sin empresas ni ventas…"); Base.Php(root,"inicializar.php",60000); Start(status); cfg["instalada"]=true; Base.Write(Path.Combine(root,"config/instalacion.json"),cfg); }
    /// <summary>
    /// Stops in reverse start order: display, bot, then Apache, each killed only if Owned matches.
    /// The database is shut down through mysqladmin, with the password passed in MYSQL_PWD and
    /// --no-defaults so no option file is read. It gets 30 seconds and is never killed; if still
    /// running, this throws.
    /// </summary>
    public void Stop(){ DetenerPantalla(); var b=Owned("bot"); if(b!=null){try{b.Kill(); Esperar(b,5000);}catch{}} var a=Owned("apache"); if(a!=null){try{a.Kill(); Esperar(a,8000);}catch{}} var d=Owned("mysql"); if(d!=null){ var key=File.ReadAllText(Path.Combine(root,"config/administracion.key")).Trim(); Base.Exec(Path.Combine(root,"engine/mysql/bin/mysqladmin.exe"),"--no-defaults --host=127.0.0.1 --port="+Base.Num(cfg,"puerto_db")+" --user=root shutdown",root,30000,new Dictionary<string,string>{{"MYSQL_PWD",key}}); Esperar(d,30000); if(!d.HasExited) throw new Exception("La base no terminó de cerrar. No se forzó su cierre."); } Log("Servicios propios detenidos."); }
}
}
