/*
 * Runs the desktop control panel for the local services: it starts them through Motors, shows each
 * service's state on cards, and keeps running from the tray icon when the window is closed. Four
 * flags are shared by the buttons, tray menu, timer and closing handler: busy, ready, stopped and
 * exit. They decide which actions may run and whether the form really closes. After the first
 * start attempt, a 5‑second timer polls health. It also picks up open and exit requests left as
 * files in the data folder, starts a cloud sync when it is due, and restarts services after
 * failures. "Abrir sistema" opens the local web POS in a browser app window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Renrivia
{
internal class EquipoForm : Form
{
 string root;
 Dictionary<string,object> cfg; Motors motores;
 Label estado,empresa,db,web,bot,nota;
 Button abrir,comprobar,respaldo,detener;
 CheckBox inicio;NotifyIcon tray; System.Windows.Forms.Timer timer;
 /// <summary>
 /// busy blocks overlapping start, stop, backup and poll work. ready becomes true only after
 /// Motors.Start succeeds. stopped pauses polling after a manual stop. exit lets FormClosing really
 /// close. recuperaciones counts failed polls that led to an automatic restart.
 /// </summary>
 bool busy,ready,stopped,exit;int recuperaciones; Icon iconoOriginal;DateTime? aparienciaVista;
 readonly Color azul=Color.FromArgb(37,99,235),muted=Color.FromArgb(100,116,139);
 /// <summary>
 /// The first sync can run no sooner than 12 seconds after the form is built, even if services are
 /// ready earlier.
 /// </summary>
 bool negocioVinculado; bool syncOcupado; DateTime proximaSync=DateTime.UtcNow.AddSeconds(12);
 public EquipoForm(string r,bool auto)
 {
 root=r;cfg=Base.Read(Path.Combine(root,"config/instalacion.json"));motores=new Motors(root);
 Text="RenroNia · Centro de control";ClientSize=new Size(880,560);MinimumSize=new Size(800,560);StartPosition=FormStartPosition.CenterScreen;
 BackColor=Color.FromArgb(241,245,249);Font=new Font("Segoe UI",10);Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
 iconoOriginal=Icon;
 var top=new Label{Text="RenroNia",Font=new Font("Segoe UI",24,FontStyle.Bold),ForeColor=Color.FromArgb(23,32,51),AutoSize=true,Location=new Point(30,20)};Controls.Add(top);
 Controls.Add(new Label{Text=Base.Flag(cfg,"pruebas")?"ESCRITORIO  /  ENTORNO DE PRUEBAS":"ESCRITORIO  /  EQUIPO DE OPERACIÓN",ForeColor=muted,AutoSize=true,Location=new Point(33,68),Font=new Font("Segoe UI",9)});
 var p=new TableLayoutPanel{Location=new Point(30,104),Size=new Size(820,110),Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right,ColumnCount=3,RowCount=1};
 for(int i=0;i<3;i++)p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.333f));
 // Card returns only the middle value label, so db, web and bot point at the text that later
 // updates rewrite.
 db=Card(p,"Base de datos",Base.Num(cfg,"puerto_db"));web=Card(p,"Sistema local",Base.Num(cfg,"puerto_web"));bot=Card(p,"WhatsApp",Base.Num(cfg,"puerto_bot"));Controls.Add(p);
 var status=new Panel{BackColor=Color.White,Location=new Point(30,232),Size=new Size(820,182),Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right};
 empresa=new Label{Text="Preparando el equipo…",Font=new Font("Segoe UI",15,FontStyle.Bold),Location=new Point(20,17),Size=new Size(760,30),Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right};
 estado=new Label{Text="Comprobando componentes y carpeta de datos.",ForeColor=muted,Location=new Point(20,55),Size=new Size(760,48),Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right};
 status.Controls.Add(empresa);status.Controls.Add(estado);
 nota=new Label{Text=Base.Flag(cfg,"pruebas")?"Las ventas de prueba no se envían al hosting. Vincula una cuenta del negocio para preparar el catálogo.":"Los datos pertenecen únicamente a la empresa vinculada a este equipo.",ForeColor=Color.FromArgb(29,78,216),Location=new Point(20,113),Size=new Size(760,45),Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right};status.Controls.Add(nota);
 Controls.Add(status);
 // If services are not ready, this tries to start them first and opens the POS only if that start
 // succeeded.
 abrir=Btn("Abrir sistema",30,436,170,azul,Color.White);abrir.Click+=async(s,e)=>{if(!ready)await StartAsync(false);if(ready)OpenPOS();};
 comprobar=Btn("Comprobar",214,436,145,Color.White,Color.FromArgb(51,65,85));comprobar.Click+=async(s,e)=>await StartAsync(false);
 respaldo=Btn("Crear respaldo",373,436,158,Color.White,Color.FromArgb(51,65,85));respaldo.Click+=async(s,e)=>await BackupAsync();
 detener=Btn("Detener servicios",545,436,180,Color.White,Color.FromArgb(185,28,28));detener.Click+=async(s,e)=>{if(MessageBox.Show(this,"Cierra primero las ventanas del POS. Se detendrán solo los servicios de este equipo; los datos quedan guardados.","Detener RenroNia",MessageBoxButtons.OKCancel,MessageBoxIcon.Information)==DialogResult.OK)await StopAsync();};
 inicio=new CheckBox{Text="Iniciar con Windows",AutoSize=true,Checked=Base.Flag(cfg,"autoinicio"),Location=new Point(32,502)};inicio.CheckedChanged+=(s,e)=>{try{Base.AutoStart(root,inicio.Checked);}catch(Exception ex){MessageBox.Show(ex.Message);}};Controls.Add(inicio);
 var logs=new LinkLabel{Text="Ver registros",AutoSize=true,Location=new Point(240,503)};logs.LinkClicked+=(s,e)=>Process.Start(new ProcessStartInfo(Path.Combine(root,"logs")){UseShellExecute=true});Controls.Add(logs);
 var ruta=new Label{Text=root+"  ·  Lima, Perú",ForeColor=muted,Font=new Font("Segoe UI",8),Location=new Point(400,505),Size=new Size(450,24),Anchor=AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right,TextAlign=ContentAlignment.MiddleRight};Controls.Add(ruta);
 tray=new NotifyIcon{Icon=Icon,Visible=true,Text="RenroNia Escritorio"};tray.DoubleClick+=(s,e)=>{Show();WindowState=FormWindowState.Normal;Activate();};
 var menu=new ContextMenuStrip();menu.Items.Add("Abrir sistema",null,(s,e)=>{if(ready)OpenPOS();else{Show();Activate();}});menu.Items.Add("Panel del equipo",null,(s,e)=>{Show();WindowState=FormWindowState.Normal;Activate();});menu.Items.Add("Salir y detener servicios",null,async(s,e)=>{await StopAsync();exit=true;Close();});tray.ContextMenuStrip=menu;
 // A normal close only hides the window to the tray. The form really closes when exit is set or
 // Windows is shutting down. On shutdown the services are stopped synchronously and any error is
 // ignored, so shutdown is not blocked. The tray icon is disposed so no stale icon stays in the
 // notification area.
 FormClosing+=(s,e)=>{if(e.CloseReason==CloseReason.WindowsShutDown){exit=true;try{motores.Stop();}catch{}}if(!exit){e.Cancel=true;Hide();}else{tray.Visible=false;tray.Dispose();}};
 timer=new System.Windows.Forms.Timer{Interval=5000};timer.Tick+=async(s,e)=>await Poll();
 // When auto is false, the first start also opens the POS. When auto is true, no POS opens and the
 // window hides once services are ready. The timer starts whether or not the start succeeded.
 Shown+=async(s,e)=>{await StartAsync(!auto);timer.Start();if(auto&&ready)Hide();};
 }
 Label Card(TableLayoutPanel p,string title,int port){var c=new Panel{BackColor=Color.White,Dock=DockStyle.Fill,Margin=new Padding(0,0,12,0)};c.Controls.Add(new Label{Text=title,Font=new Font("Segoe UI",11,FontStyle.Bold),Location=new Point(16,14),AutoSize=true});var value=new Label{Text="Comprobando…",Location=new Point(16,45),Size=new Size(220,24),ForeColor=muted};c.Controls.Add(value);c.Controls.Add(new Label{Text="127.0.0.1 : "+port,Font=new Font("Segoe UI",8),Location=new Point(16,77),AutoSize=true,ForeColor=muted});p.Controls.Add(c);return value;}
 Button Btn(string text,int x,int y,int w,Color bg,Color fg){var b=new Button{Text=text,Location=new Point(x,y),Size=new Size(w,44),BackColor=bg,ForeColor=fg,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand};b.FlatAppearance.BorderSize=0;Controls.Add(b);return b;}
 /// <summary>
 /// motores.Start calls this from a pool thread, so the text change is sent to the UI thread with
 /// BeginInvoke. This does not block the worker.
 /// </summary>
 void Status(string text){if(IsDisposed)return;if(InvokeRequired){BeginInvoke(new Action<string>(Status),text);return;}estado.Text=text;}
 /// <summary>
 /// Backup stays disabled while services are not ready, even when nothing is busy.
 /// </summary>
 void Busy(bool b){busy=b;comprobar.Enabled=!b;respaldo.Enabled=!b&&ready;detener.Enabled=!b;abrir.Enabled=!b;}
 async Task StartAsync(bool open)
 {
 // Clearing stopped lets Poll resume health checks after a manual stop.
 if(busy)return;Busy(true);stopped=false;
 try
 {
 // Status is passed as the progress callback. ready is set only if Start returns without throwing.
 await Task.Run(()=>motores.Start(Status));ready=true;
 await UpdateState();if(open)OpenPOS();
 }
 catch(Exception ex)
 {
 ready=false;empresa.Text="Revisa el estado del equipo";Status(ex.Message);motores.Log(ex.Message);
 }
 finally{Busy(false);}
 }
 async Task UpdateState()
 {
 // If Health throws, the exception reaches the caller. StartAsync then marks the equipment not
 // ready, and Poll treats it as a service failure to recover from.
 Dictionary<string,object> health=await Task.Run(()=>Base.Health(root));
 // Screen and appearance refresh is cosmetic, so its failures are only logged and do not count as
 // a service failure.
 try{await Task.Run(()=>motores.RefrescarPantalla());RefrescarIcono();}
 catch(Exception ex){motores.Log("Pantalla / apariencia: "+ex.Message);}
 // The database and local web cards are marked available only because the Health call above
 // returned.
 db.Text="Disponible";db.ForeColor=Color.FromArgb(5,150,105);web.Text="Disponible";web.ForeColor=db.ForeColor;
 // health must contain "empresa" and "pendientes" when needed. For example, pendientes = 3 on a
 // linked business shows "3 cambios locales pendientes de sincronización."
 negocioVinculado=Base.Flag(health,"activado");empresa.Text=negocioVinculado?Convert.ToString(health["empresa"]):"Listo para vincular tu negocio";int pend=Convert.ToInt32(health["pendientes"]);
 Status(negocioVinculado?(pend>0?pend+" cambios locales pendientes de sincronización.":"Sistema disponible. Datos y estructura comprobados."):"Abre el sistema e ingresa la cuenta del administrador que creaste en la web.");
 try
 {
 var whatsapp=await Task.Run(()=>
 {
 // The WhatsApp service is asked on its own port with the local token and a 2‑second timeout. Any
 // failure only marks the card as optional and leaves the rest of the state untouched.
 WebRequest solicitud=WebRequest.Create("http://127.0.0.1:"+Base.Num(cfg,"puerto_bot")+"/api/whatsapp/status");
 solicitud.Headers["X-Renrivia-Token"]=Base.Str(cfg,"secreto_local");solicitud.Timeout=2000;
 using(WebResponse respuesta=solicitud.GetResponse())using(var sr=new StreamReader(respuesta.GetResponseStream()))return Base.Json.Deserialize<Dictionary<string,object>>(sr.ReadToEnd());
 });
 bot.Text=Base.Flag(whatsapp,"connected")?"Conectado":"Disponible · Sin vincular";bot.ForeColor=Base.Flag(whatsapp,"connected")?db.ForeColor:muted;
 }catch{bot.Text="Sin respuesta · Opcional";bot.ForeColor=Color.FromArgb(180,83,9);}
 }
 async Task Sincronizar()
 {
 // In cloud test mode, this environment variable turns off automatic sync.
 if(Base.Flag(cfg,"nube_prueba")&&Environment.GetEnvironmentVariable("RENRIVIA_QA_SYNC_MANUAL")=="1")return;
 // Sync runs only when no sync is in progress, its due time has passed, services are ready and a
 // business is linked.
 if(syncOcupado||DateTime.UtcNow<proximaSync||!ready||!negocioVinculado)return;syncOcupado=true;
 try
 {
 string json=await Task.Run(()=>Base.Php(root,"sincronizar.php",95000));
 var r=Base.Json.Deserialize<Dictionary<string,object>>(json);
 // If the result still has pending changes or reports en_curso, the next sync is due in 1 second,
 // so in practice the next 5‑second poll. Otherwise it waits 120 seconds. A failure retries after
 // 30 seconds.
 proximaSync=DateTime.UtcNow.AddSeconds(Base.Num(r,"pendientes")>0||Base.Flag(r,"en_curso")?1:120);
 }
 catch(Exception ex){proximaSync=DateTime.UtcNow.AddSeconds(30);motores.Log("Sincronización pendiente: "+ex.Message);}
 finally{syncOcupado=false;}
 }
 async Task Poll()
 {
 if(busy)return;
 string open=Path.Combine(root,"data/abrir.solicitud"),exitRequest=Path.Combine(root,"data/salir.solicitud");
 // Each request file is deleted before it is acted on, so a request is handled once per file.
 if(File.Exists(exitRequest)){File.Delete(exitRequest);await StopAsync();exit=true;Close();return;}
 if(File.Exists(open)){File.Delete(open);if(ready)OpenPOS();else{Show();Activate();}}
 // The restart is deferred with recover so StartAsync runs after the catch block has finished.
 if(!ready||stopped)return;bool recover=false;
 // The sync is started without awaiting it, so a long sync does not delay the poll. If UpdateState
 // throws, the database card reports whether its port still answers.
 try{await UpdateState();if(!syncOcupado)_=Sincronizar();}catch(Exception ex){db.Text=Base.Port(Base.Num(cfg,"puerto_db"))?"Responde":"Sin respuesta";web.Text="Revisando…";
 // The post-increment lets the values 0, 1 and 2 through, which allows three automatic restarts.
 // The fourth failure clears ready, which stops polling until Comprobar is used, and brings the
 // window back into view.
 if(recuperaciones++<3){Status("Recuperando los servicios del equipo…");recover=true;}else{ready=false;Status("No se pudo recuperar automáticamente. Usa Comprobar para reintentar. "+ex.Message);Show();}}
 if(recover)await StartAsync(false);
 }
 async Task StopAsync()
 {
 // stopped is set before stopping, so polling stays paused even if Stop throws.
 if(busy)return;Busy(true);stopped=true;
 try{await Task.Run(()=>motores.Stop());ready=false;db.Text=web.Text=bot.Text="Detenido";Status("Servicios del equipo detenidos. Los datos están guardados.");}catch(Exception ex){Status(ex.Message);}finally{Busy(false);}
 }
 async Task BackupAsync()
 {
 if(busy||!ready)return;Busy(true);
 try{string json=await Task.Run(()=>Base.Php(root,"respaldar.php",120000));var r=Base.Json.Deserialize<Dictionary<string,object>>(json);Status("Respaldo creado: "+Convert.ToString(r["archivo"]));}catch(Exception ex){Status(ex.Message);}finally{Busy(false);}
 }
 void RefrescarIcono()
 {
 string apariencia=Path.Combine(root,"config/apariencia-equipo.json");DateTime cambio=File.GetLastWriteTimeUtc(apariencia);
 // The icon is reloaded only when the appearance file's write time differs from the one last
 // applied.
 if(aparienciaVista.HasValue&&aparienciaVista.Value==cambio)return;
 bool logo=Base.Flag(Apariencia.Leer(root),"icono_logo");string ico=Path.Combine(root,"config/apariencia-equipo.ico");
 Icon anterior=Icon;
 Icon=logo&&File.Exists(ico)?Apariencia.CargarIcono(ico):iconoOriginal;tray.Icon=Icon;
 // The previous icon is disposed only after the form and tray use the new one. The original
 // executable icon is never disposed because it is reused as the fallback.
 if(anterior!=null&&!ReferenceEquals(anterior,iconoOriginal))anterior.Dispose();
 // The access entry is pointed at the executable when the default icon is used, and at the .ico
 // file otherwise.
 Apariencia.ActualizarAcceso(root,ReferenceEquals(Icon,iconoOriginal)?Application.ExecutablePath:ico,logo);
 aparienciaVista=cambio;
 }
 string LoginEscritorio(){return Base.WebUrl(cfg)+"?escritorio=1";}
 void OpenPOS()
 {
 string edge=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),"Microsoft/Edge/Application/msedge.exe");
 string chrome=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"Google/Chrome/Application/chrome.exe");
 // Edge is tried under Program Files (x86), then Chrome under Program Files. If neither exists,
 // the login URL goes to the default browser through the shell.
 string navegador=File.Exists(edge)?edge:chrome;
 if(!File.Exists(navegador)){Process.Start(new ProcessStartInfo(LoginEscritorio()){UseShellExecute=true});return;}
 // The app-mode window uses its own profile folder under data/browser, so it is kept apart from
 // the user's normal browser profile.
 Process.Start(new ProcessStartInfo(navegador,"--no-first-run --no-default-browser-check --user-data-dir="+Base.Q(Path.Combine(root,"data/browser"))+" --app="+Base.Q(LoginEscritorio())){UseShellExecute=false,WorkingDirectory=root});
 }
}
}
