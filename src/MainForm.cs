/*
 * Main window of the VPN client, with tabs for servers, statistics, tariffs and settings. A
 * one-second timer and the Shown event call Poll, which runs Engine.Poll off the UI thread and
 * stores the result in last. RefreshLabels then rebuilds every label, button state and the
 * connection animation from last, busy, locked, operation and config. Connect, disconnect, import,
 * removal and access installation each set busy, wait out any poll in flight, do their engine or
 * store work on the thread pool, then clear busy and refresh. The chosen server number and the
 * hide-address choice are kept in the current user's registry.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
namespace BadassVpn {
 public sealed class MainForm:Form {
  static readonly Color Background=Color.FromArgb(32,32,32), Surface=Color.FromArgb(43,43,43), Alternate=Color.FromArgb(52,52,52), PaintRed=Color.FromArgb(195,59,50), Muted=Color.FromArgb(185,185,185);
  readonly Label status=Label("Отключён",21), handshake=Label("",11), endpoint=Label("Конфигурация не добавлена",11), statistics=Label("↓ 0 B     ↑ 0 B",20), rates=Label("",11), note=Label("",11), serverNotice=Label("Выберите сервер для подключения",11);
  readonly Button connect=Button("ПОДКЛЮЧИТЬ"), import=Button("ИМПОРТ .CONF"), remove=Button("УДАЛИТЬ КОНФИГУРАЦИЮ"), disconnect=Button("ОТКЛЮЧИТЬ");
  readonly ConnectionMotion connectionMotion=new ConnectionMotion{Dock=DockStyle.Fill,Visible=false};
  readonly RowStyle motionRow=new RowStyle(SizeType.Absolute,0);
  readonly ListBox servers=new ListBox();readonly CheckBox hide=new CheckBox{Text="Скрывать адрес сервера",AutoSize=true,ForeColor=Color.White,Padding=new Padding(0,8,0,8)};
  readonly Timer timer=new Timer{Interval=1000};readonly RegistryKey preferences;readonly AccessApi accessApi;readonly AccessPanel accessPanel;readonly TabControl mainTabs;readonly TabPage tariffs;
  /// <summary>
  /// busy blocks overlapping operations and polls, polling marks a poll in flight, locked means the
  /// stored configuration could not be loaded, and closed stops UI updates after FormClosed.
  /// operation overrides the animation phase while Toggle runs. The previous* fields hold the last
  /// counter sample for the rate display.
  /// </summary>
  SafeConfig config;Snapshot last=new Snapshot{State=TunnelState.Down};bool busy,polling,locked,closed;ConnectionVisual operation;int serverNumber=1;long previousRx,previousTx;DateTime previousSample;
  public MainForm():this(false){}
  internal MainForm(bool preview){
   // Preview mode has no registry key, so every preference write checks for null and
   // ReadPreference returns its fallback.
   preferences=preview?null:Registry.CurrentUser.CreateSubKey(@"Software\BADASS-VPN");
   Text="BADASS VPN";Icon=Brand.AppIcon();BackColor=Background;ForeColor=Color.White;Font=new Font("Segoe UI",10);StartPosition=FormStartPosition.CenterScreen;Size=new Size(780,700);MinimumSize=new Size(540,600);AutoScaleMode=AutoScaleMode.Dpi;
   // The stored server number is clamped to 1..50, matching the 50 list rows: a stored 0 becomes 1
   // and 99 becomes 50.
   serverNumber=Math.Max(1,Math.Min(50,ReadPreference("ServerNumber",1)));hide.Checked=ReadPreference("HideEndpoint",0)==1;
   TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24),RowCount=2,ColumnCount=1};root.RowStyles.Add(new RowStyle(SizeType.Absolute,90));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));Controls.Add(root);
   // The badge is drawn from an embedded PNG with a colour matrix that zeroes the colour channels,
   // keeps alpha and adds a constant colour from the last row, so the logo appears as one flat
   // tint with its transparency intact. A missing resource just leaves the badge blank.
   Panel header=new Panel{Dock=DockStyle.Fill};var badge=new Panel{Size=new Size(70,70),Location=new Point(0,0)};badge.Paint+=(sender,e)=>{using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("BadassB.png")){if(stream==null)return;using(Image image=Image.FromStream(stream)){using(ImageAttributes attrs=new ImageAttributes()){attrs.SetColorMatrix(new ColorMatrix(new float[][]{new float[]{0,0,0,0,0},new float[]{0,0,0,0,0},new float[]{0,0,0,0,0},new float[]{0,0,0,1,0},new float[]{0.7647059f,0.23137255f,0.19607843f,0,1}}));e.Graphics.DrawImage(image,new Rectangle(0,0,70,70),12,16,72,62,GraphicsUnit.Pixel,attrs);}}}};var brand=Label("BADASS VPN",28);brand.Location=new Point(88,6);brand.AutoSize=true;var sub=Label("WINDOWS / AMNEZIAWG",10);sub.Location=new Point(91,53);sub.AutoSize=true;sub.ForeColor=Muted;header.Controls.Add(badge);header.Controls.Add(brand);header.Controls.Add(sub);root.Controls.Add(header,0,0);
   // Tabs are owner-drawn so the selected tab gets the lighter fill. The handler draws only the
   // tab header.
   var tabs=new TabControl{Dock=DockStyle.Fill,DrawMode=TabDrawMode.OwnerDrawFixed,ItemSize=new Size(140,34),SizeMode=TabSizeMode.Fixed};mainTabs=tabs;tabs.DrawItem+=(sender,e)=>{using(var brush=new SolidBrush(e.Index==tabs.SelectedIndex?Alternate:Surface))e.Graphics.FillRectangle(brush,e.Bounds);TextRenderer.DrawText(e.Graphics,tabs.TabPages[e.Index].Text,Font,e.Bounds,Color.White,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);};root.Controls.Add(tabs,0,1);
   TabPage choices=Page(tabs,"СЕРВЕРЫ"),stats=Page(tabs,"СТАТИСТИКА");tariffs=Page(tabs,"ТАРИФЫ");TabPage settings=Page(tabs,"НАСТРОЙКИ");
   // AccessPanel gets InstallAccess as its save callback, a callback that switches to the servers
   // tab and refreshes, and a predicate that allows it to act only when no operation is running
   // and the tunnel is down.
   accessApi=new AccessApi(preview);accessPanel=new AccessPanel(accessApi,InstallAccess,()=>{tabs.SelectedTab=choices;RefreshLabels();},preview,()=>!busy&&Selectable());tariffs.Controls.Add(accessPanel);
   var diagnosticsStack=Stack(stats);Add(diagnosticsStack,Label("Сервер выбирается на вкладке «Серверы»",11));Add(diagnosticsStack,status);Add(diagnosticsStack,handshake);Add(diagnosticsStack,endpoint);Add(diagnosticsStack,connect);Add(diagnosticsStack,statistics);Add(diagnosticsStack,rates);Add(diagnosticsStack,Label("Счётчики VPN. Handshake подтверждает обмен с peer, но не проверяет доступ в интернет.",11));Add(diagnosticsStack,note);
   // motionRow starts at height 0, which hides the animation row. RefreshLabels sets it to 160
   // whenever a phase is shown.
   TableLayoutPanel serversPage=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Padding=new Padding(14)};serversPage.RowStyles.Add(new RowStyle(SizeType.Absolute,64));serversPage.RowStyles.Add(motionRow);serversPage.RowStyles.Add(new RowStyle(SizeType.Percent,100));serversPage.RowStyles.Add(new RowStyle(SizeType.Absolute,52));choices.Controls.Add(serversPage);serversPage.Controls.Add(connectionMotion,0,1);serverNotice.Dock=DockStyle.Fill;serversPage.Controls.Add(serverNotice,0,0);
   // A selection change is accepted only when idle and the tunnel is down or running. Otherwise
   // serverNumber keeps its old value, and the "Выбран" marker, which follows serverNumber rather
   // than SelectedIndex, stays on the old row.
   servers.Dock=DockStyle.Fill;servers.BackColor=Surface;servers.ForeColor=Color.White;servers.BorderStyle=BorderStyle.None;servers.DrawMode=DrawMode.OwnerDrawFixed;servers.ItemHeight=44;for(int i=1;i<=50;i++)servers.Items.Add("Сервер "+i);servers.SelectedIndex=serverNumber-1;servers.DrawItem+=(sender,e)=>{if(e.Index<0)return;using(var brush=new SolidBrush(e.Index%2==0?Surface:Alternate))e.Graphics.FillRectangle(brush,e.Bounds);string text=servers.Items[e.Index]+(e.Index==serverNumber-1?"    ·    Выбран":"");TextRenderer.DrawText(e.Graphics,text,Font,new Rectangle(e.Bounds.X+14,e.Bounds.Y,e.Bounds.Width-28,e.Bounds.Height),Color.White,TextFormatFlags.VerticalCenter);};servers.SelectedIndexChanged+=(sender,e)=>{if(servers.SelectedIndex>=0&&!busy&&(Selectable()||last.State==TunnelState.Running)){serverNumber=servers.SelectedIndex+1;if(preferences!=null)preferences.SetValue("ServerNumber",serverNumber);servers.Invalidate();RefreshLabels();}};
   // IndexFromPoint returns a negative index for clicks below the last item, so those clicks do
   // nothing. Enter is suppressed so the list does not also handle the key.
   servers.MouseClick+=async(sender,e)=>{int index=servers.IndexFromPoint(e.Location);if(index>=0)await RequestServer(index+1);};servers.KeyDown+=async(sender,e)=>{if(e.KeyCode==Keys.Return&&servers.SelectedIndex>=0){e.Handled=true;e.SuppressKeyPress=true;await RequestServer(servers.SelectedIndex+1);}};serversPage.Controls.Add(servers,0,2);
   // The button does nothing while the tunnel is down or the engine is missing. Otherwise it
   // always asks Toggle to disconnect.
   disconnect.Dock=DockStyle.Fill;disconnect.Margin=new Padding(0,4,0,0);disconnect.Click+=async(sender,e)=>{if(Selectable())return;await Toggle(disconnectOnly:true);};serversPage.Controls.Add(disconnect,0,3);
   var configStack=Stack(settings);Add(configStack,Label("КОНФИГУРАЦИЯ",16));Add(configStack,import);Add(configStack,remove);Add(configStack,hide);Add(configStack,Label("Конфигурация хранится локально под защитой Windows DPAPI и разрешений файловой системы. Приложение не отправляет ключи на сайт.",11));Add(configStack,Label("При покупке подписки доступ выдаётся автоматически. Импорт нужен только для личного профиля владельца. Команды PostUp/PreUp не поддерживаются.",11));Add(configStack,Label("При отключении обычный интернет может продолжить работать напрямую. Автоподключение и kill switch не включены.",11));Add(configStack,Label("BADASS VPN 1.3.0 · Windows x64\nИспользуется отдельный компонент AmneziaWG 3.1.",11));
   connect.Click+=async(sender,e)=>{await Toggle();};
   import.Click+=async(sender,e)=>{await Import();};remove.Click+=async(sender,e)=>{await RemoveConfig();};hide.CheckedChanged+=(sender,e)=>{if(preferences!=null)preferences.SetValue("HideEndpoint",hide.Checked?1:0);RefreshLabels();};
   // A store load failure leaves config null and sets locked, which blocks import and connect
   // until the configuration is removed. Polling starts only after the window is first shown. The
   // access check runs only for configurations the access API reports as managed.
   if(!preview){try{config=ConfigStore.Load();}catch{locked=true;note.Text="Хранилище не удалось открыть. Данные не перезаписаны. Для нового импорта удалите старую конфигурацию.";}timer.Tick+=async(sender,e)=>await Poll();Shown+=async(sender,e)=>{await Poll();timer.Start();if(accessApi.IsManaged(config))await accessPanel.RefreshAccess();};}
   // Closing is refused while an operation runs. When the tunnel is running, or its state is
   // unknown, the user must confirm closing because the tunnel may stay up.
   FormClosed+=(sender,e)=>{closed=true;timer.Stop();timer.Dispose();if(preferences!=null)preferences.Dispose();};FormClosing+=(sender,e)=>{if(busy){e.Cancel=true;return;}if(last.State==TunnelState.Running||last.State==TunnelState.Unknown){var choice=MessageBox.Show("Туннель может остаться включённым после закрытия. Закрыть приложение?",Text,MessageBoxButtons.YesNo,MessageBoxIcon.Question);if(choice!=DialogResult.Yes)e.Cancel=true;}};RefreshLabels();
  }
  /// <summary>
  /// A maximum width of 620 with height 0 lets auto-sized labels wrap long text onto more lines.
  /// </summary>
  static Label Label(string text,int size){return new Label{Text=text,Font=new Font("Segoe UI",size),ForeColor=Color.White,AutoSize=true,MaximumSize=new Size(620,0),Margin=new Padding(0,0,0,17)};}
  /// <summary>
  /// Any missing or non-numeric registry value falls back, so a corrupt preference cannot stop the
  /// window from opening.
  /// </summary>
  int ReadPreference(string key,int fallback){try{return preferences==null?fallback:Convert.ToInt32(preferences.GetValue(key,fallback));}catch{return fallback;}}
  static Button Button(string text){return new GrayButton{Text=text,FlatStyle=FlatStyle.Flat,BackColor=Surface,ForeColor=Color.White,Height=48,Width=360,Margin=new Padding(0,4,0,16)};}
  static TabPage Page(TabControl tabs,string text){var page=new TabPage(text){BackColor=Background,ForeColor=Color.White};tabs.TabPages.Add(page);return page;}
  static FlowLayoutPanel Stack(Control parent){var stack=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(20)};parent.Controls.Add(stack);return stack;}
  /// <summary>
  /// Selectable means nothing is connected: state Down or MissingEngine. Bytes picks the largest
  /// fitting unit, for example 1536 gives "1.5 KiB" and 3145728 gives "3.00 MiB".
  /// </summary>
  static void Add(FlowLayoutPanel stack,Control control){stack.Controls.Add(control);}bool Selectable(){return last.State==TunnelState.Down||last.State==TunnelState.MissingEngine;}static string Bytes(long bytes){if(bytes>=1048576)return(bytes/1048576.0).ToString("F2")+" MiB";if(bytes>=1024)return(bytes/1024.0).ToString("F1")+" KiB";return bytes+" B";}
  void RefreshLabels(){
   if(closed)return;
   // A running operation wins. Otherwise the phase follows the tunnel state. A running tunnel
   // counts as Connected only when at least one peer was seen and every seen peer is recent, for
   // example 2 seen with 1 recent gives Waiting. Without statistics it shows Unknown.
   var visual=operation!=ConnectionVisual.Hidden?operation:last.State==TunnelState.Starting?ConnectionVisual.Starting:last.State==TunnelState.Stopping?ConnectionVisual.Stopping:last.State==TunnelState.Running?!last.StatisticsAvailable?ConnectionVisual.Unknown:last.SeenPeers>0&&last.RecentPeers==last.SeenPeers?ConnectionVisual.Connected:ConnectionVisual.Waiting:last.State==TunnelState.Unknown?ConnectionVisual.Unknown:ConnectionVisual.Hidden;
   connectionMotion.SetPhase(visual);connectionMotion.Visible=visual!=ConnectionVisual.Hidden;motionRow.Height=visual==ConnectionVisual.Hidden?0:160;
   bool active=!Selectable();
   // While connected the list stays usable, but picking a row only changes the number (see
   // RequestServer).
   servers.Enabled=!busy&&(Selectable()||last.State==TunnelState.Running);
   import.Enabled=!busy&&!active&&!locked;remove.Enabled=!busy&&!active&&(config!=null||locked);
   // Connecting needs a loaded, unlocked configuration, an available engine, and active access
   // when the configuration is managed. Disconnecting needs only an active tunnel.
   connect.Enabled=!busy&&(active||(config!=null&&!locked&&Engine.Available&&(!accessApi.IsManaged(config)||accessApi.Active)));connect.Text=active?"ОТКЛЮЧИТЬ":"ПОДКЛЮЧИТЬ";disconnect.Enabled=!busy&&active;
   // The notice is chosen by priority: a running operation, then busy, locked, no configuration,
   // the running status, a state still being checked, and finally the idle prompt.
   serverNotice.Text=operation==ConnectionVisual.Starting?"Подключаем Сервер "+serverNumber+"…":operation==ConnectionVisual.Stopping?"Отключаем VPN…":busy?"Выполняется операция…":locked?"Не удалось открыть настройки подключения.":config==null?"Выберите тариф — доступ появится автоматически.":last.State==TunnelState.Running?"Сервер "+serverNumber+" · "+(visual==ConnectionVisual.Connected?"недавний ответ получен":"ожидание ответа"):active?"Проверяем состояние подключения…":"Нажмите на сервер, чтобы подключиться.";
   endpoint.Text="Сервер "+serverNumber+"\n"+(config==null?"Конфигурация не добавлена":(hide.Checked?"Адрес сервера скрыт":config.Endpoints));
   // While busy only the status changes, so it keeps reading "operation in progress" until the
   // work finishes and RefreshLabels runs again.
   if(busy){status.Text="Выполняется операция…";return;}
   switch(last.State){case TunnelState.MissingEngine:status.Text="Нужен компонент AmneziaWG 3.1. Переустановите BADASS VPN.";break;case TunnelState.Down:status.Text="Отключён";break;case TunnelState.Starting:status.Text="Запуск туннеля…";break;case TunnelState.Stopping:status.Text="Отключение…";break;case TunnelState.Running:status.Text="Туннель включён";break;default:status.Text="Статус не подтверждён";break;}
  }
  /// <summary>
  /// Handles a click or Enter on server number 1..50. The choice is saved before the later checks,
  /// so it persists even when connecting is refused. When the tunnel is already running, the number
  /// changes but no reconnect happens.
  /// </summary>
  internal async Task RequestServer(int number) {
   if(busy||closed||number<1||number>50)return;
   if(!Selectable()&&last.State!=TunnelState.Running)return;
   serverNumber=number;servers.SelectedIndex=number-1;if(preferences!=null)preferences.SetValue("ServerNumber",number);servers.Invalidate();
   if(locked){serverNotice.Text="Не удалось открыть сохранённый доступ. Не оплачивайте его повторно.";return;}
   // Without usable access the user is sent to the tariffs tab instead of connecting.
   if(config==null||(accessApi.IsManaged(config)&&!accessApi.Active)){RefreshLabels();mainTabs.SelectedTab=tariffs;return;}
   if(!Engine.Available){serverNotice.Text="Не удалось запустить VPN. Повторите установку приложения.";return;}
   if(last.State!=TunnelState.Running)await Toggle(connectOnly:true);else RefreshLabels();
  }
  /// <summary>
  /// Reads one engine snapshot and updates the statistics labels. A poll that throws becomes state
  /// Unknown instead of an error. Nothing runs while busy, so operations call Poll again after
  /// clearing busy.
  /// </summary>
  async Task Poll(){
   if(busy||polling||closed)return;polling=true;
   try{
   Snapshot next;try{next=await Task.Run(()=>Engine.Poll());}catch{next=new Snapshot{State=TunnelState.Unknown};}
   // The rate is the counter delta divided by the elapsed seconds. Rx going from 2,000,000 to
   // 3,048,576 over 2 s gives 524,288 B/s, shown as "512.0 KiB/s". Max(0, …) turns a counter reset
   // into zero. Resetting previousSample when statistics are missing leaves the next rate blank
   // instead of spanning the gap.
   if(closed)return;last=next;if(next.State==TunnelState.Running&&next.StatisticsAvailable){int total=config==null?next.SeenPeers:config.PeerCount;handshake.Text=next.HasHandshake?"Недавний handshake: "+next.RecentPeers+" / "+total:"Ожидание handshake";statistics.Text="↓ "+Bytes(next.Rx)+"     ↑ "+Bytes(next.Tx);var now=DateTime.UtcNow;double seconds=(now-previousSample).TotalSeconds;rates.Text=previousSample==default(DateTime)||seconds<=0?"":"↓ "+Bytes((long)(Math.Max(0,next.Rx-previousRx)/seconds))+"/s     ↑ "+Bytes((long)(Math.Max(0,next.Tx-previousTx)/seconds))+"/s";previousSample=now;previousRx=next.Rx;previousTx=next.Tx;} else {handshake.Text=next.State==TunnelState.Running?"Туннель работает, но счётчики временно недоступны.":"";rates.Text="";previousSample=default(DateTime);}
   RefreshLabels();
   }finally{polling=false;}
  }
  /// <summary>
  /// connectOnly and disconnectOnly force a direction. With neither, the current state decides. The
  /// access check applies only when a connect would start from a disconnected state.
  /// </summary>
  async Task Toggle(bool connectOnly=false,bool disconnectOnly=false){
   if(!disconnectOnly&&Selectable()){
    if(config==null||(accessApi.IsManaged(config)&&!accessApi.Active)){mainTabs.SelectedTab=tariffs;return;}
   }
   if(busy)return;
   bool disconnect=disconnectOnly||(!connectOnly&&!Selectable());busy=true;operation=disconnect?ConnectionVisual.Stopping:ConnectionVisual.Starting;
   while(polling)await Task.Delay(50);note.Text="";RefreshLabels();
   // The store is loaded again before Engine.Connect. Any exception from either call, or from
   // Disconnect, lands in the catch and only sets the note.
   try{await Task.Run(()=>{if(disconnect)Engine.Disconnect();else{ConfigStore.Load();Engine.Connect();}});}catch{note.Text="Операция не подтверждена. Проверьте конфигурацию и состояние службы BADASS VPN. Ключи в сообщение не выводятся.";}
   finally{busy=false;operation=ConnectionVisual.Hidden;}await Poll();RefreshLabels();
  }

  /// <summary>
  /// Save callback for AccessPanel. Its AccessProblem messages are meant for the user. While
  /// connected, the same configuration text is accepted silently and any other text is refused. A
  /// failure in RemoveOwnService or Save propagates to the caller, and finally still clears busy.
  /// </summary>
  async Task InstallAccess(SafeConfig candidate){
   if(closed||locked)throw new AccessProblem("Не удалось сохранить доступ. Не оплачивайте его повторно.");
   if(!Selectable()){
     if(config!=null&&config.Text==candidate.Text)return;
     throw new AccessProblem("Отключите VPN перед обновлением доступа.");
   }
   if(busy)throw new AccessProblem("Дождитесь завершения текущей операции.");
   busy=true;while(polling)await Task.Delay(50);RefreshLabels();
   // The engine's service is removed before the new configuration is saved, and config changes
   // only after both succeed.
   try{await Task.Run(()=>{Engine.RemoveOwnService();ConfigStore.Save(candidate);});config=candidate;note.Text="Доступ получен автоматически.";}
   finally{busy=false;RefreshLabels();}
   await Poll();
  }

  /// <summary>
  /// Import needs a disconnected, idle and unlocked state. The parsed file is previewed and must be
  /// confirmed before anything is written.
  /// </summary>
  async Task Import(){
   if(busy||!Selectable()||locked)return;
   using(OpenFileDialog dialog=new OpenFileDialog{Filter="WireGuard (*.conf)|*.conf|Все файлы (*.*)|*.*",Multiselect=false,CheckFileExists=true}){
    if(dialog.ShowDialog()!=DialogResult.OK)return;SafeConfig candidate;try{candidate=ConfigParser.ReadFile(dialog.FileName);}catch{MessageBox.Show("Нужен корректный AmneziaWG / WireGuard .conf до 64 KiB. Скрипты не поддерживаются.",Text);return;}
    // One configuration serves all 50 server numbers, so the number only labels the connection.
    string preview="Сервер: "+candidate.Endpoints+"\nМаршруты: "+candidate.Routes+"\nDNS: "+(candidate.HasDns?"задан":"не указан")+"\n\nВсе 50 номеров будут использовать эту конфигурацию. Сохранить?";
    if(MessageBox.Show(preview,Text,MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
    busy=true;RefreshLabels();
    try{await Task.Run(()=>{Engine.RemoveOwnService();ConfigStore.Save(candidate);});config=candidate;note.Text="Конфигурация сохранена. VPN не запускался.";
    }catch{note.Text="Не удалось сохранить конфигурацию. Проверьте права администратора.";}
    finally{busy=false;RefreshLabels();}
   }
  }
  /// <summary>
  /// Removal deletes the store file and the engine service. It also clears locked, which is how an
  /// unreadable store gets released for a fresh import.
  /// </summary>
  async Task RemoveConfig(){
   if(busy||!Selectable())return;
   if(MessageBox.Show("Удалить локальную конфигурацию? Для подключения потребуется импортировать .conf заново.",Text,MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
   busy=true;RefreshLabels();
   try{await Task.Run(()=>{Engine.RemoveOwnService();if(File.Exists(ConfigStore.PathName))File.Delete(ConfigStore.PathName);});config=null;locked=false;note.Text="Конфигурация удалена.";}
   catch{note.Text="Не удалось удалить конфигурацию.";}
   finally{busy=false;RefreshLabels();}
  }
 }
}
