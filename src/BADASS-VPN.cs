/*
 * Runs a desktop VPN client: Main first checks for command-line diagnostic modes and returns their
 * exit code, and otherwise starts one MainForm per session, guarded by a named mutex.
 * RecoveryPassword is a modal dialog that collects a password of at least 12 characters and asks
 * for it twice only when saving. CheckoutForm shows a payment page in an embedded WebView2 with
 * downloads, permissions, dev tools, web messages and host objects switched off. It closes itself
 * when the page reaches the return address, or when the user presses its bottom button.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BadassVpn {
 /// <summary>
 /// Value returns the first box's text whatever the outcome, and the click handler sets
 /// DialogResult.OK only after its checks pass.
 /// </summary>
 internal sealed class RecoveryPassword : Form {
  private readonly TextBox password=new TextBox{UseSystemPasswordChar=true,Dock=DockStyle.Top,MaxLength=256};
  private readonly TextBox confirmation=new TextBox{UseSystemPasswordChar=true,Dock=DockStyle.Top,MaxLength=256};
  public string Value{get{return password.Text;}}
  public RecoveryPassword(bool recovering){
   Text=recovering?"Восстановление доступа":"Пароль файла доступа";
   Icon=Brand.AppIcon();
   // The window is shorter when recovering because the confirmation label and box are not added.
   Size=new Size(460,recovering?210:270);
   StartPosition=FormStartPosition.CenterParent;Padding=new Padding(20);
   BackColor=Color.FromArgb(32,32,32);ForeColor=Color.White;
   var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false};
   Controls.Add(panel);
   panel.Controls.Add(new Label{Text=recovering?"Пароль сохранённого файла":"Придумайте пароль: минимум 12 символов",AutoSize=true});
   password.Width=390;password.Dock=DockStyle.None;panel.Controls.Add(password);
   if(!recovering){
    panel.Controls.Add(new Label{Text="Повторите пароль",AutoSize=true});
    confirmation.Width=390;confirmation.Dock=DockStyle.None;panel.Controls.Add(confirmation);
   }
   var b=new GrayButton{Text=recovering?"ВОССТАНОВИТЬ":"СОХРАНИТЬ",Width=390,Height=40,BackColor=Color.FromArgb(52,52,52),ForeColor=Color.White};
   panel.Controls.Add(b);AcceptButton=b;
   b.Click+=(s,e)=>{
    // An 11-character password is always rejected; when saving, matching 12-character entries
    // pass; when recovering, the confirmation box is never shown and is not compared.
    if(password.Text.Length<12||(!recovering&&confirmation.Text!=password.Text)){MessageBox.Show(this,"Нужен пароль минимум 12 символов; при сохранении оба поля должны совпадать.","BADASS VPN");return;}
    DialogResult=DialogResult.OK;Close();
   };
  }
 }

 public sealed class CheckoutForm:Form {
  private readonly WebView2 web;
  private readonly string token;
  public CheckoutForm(string token){
   // The token must be "ct-" plus 5 to 256 letters, digits, underscores or hyphens; \A and \z
   // anchor the whole string, so a trailing newline also fails, and no controls exist yet when it
   // throws.
   if(!Regex.IsMatch(token,@"\Act-[a-zA-Z0-9_-]{5,256}\z"))throw new ArgumentException();
   this.token=token;
   Text="BADASS VPN — оплата";Icon=Brand.AppIcon();Size=new Size(560,760);MinimumSize=new Size(440,580);
   StartPosition=FormStartPosition.CenterParent;
   web=new WebView2{Dock=DockStyle.Fill};
   var close=new Button{Text="ЗАКРЫТЬ И ПРОВЕРИТЬ ПЛАТЁЖ",Dock=DockStyle.Bottom,Height=48};
   close.Click+=(s,e)=>Close();
   Controls.Add(web);Controls.Add(close);
   // WebView2 setup waits for Shown, so the window exists first; Start catches its own exceptions.
   Shown+=async(s,e)=>await Start();
   FormClosed+=(s,e)=>web.Dispose();
  }
  private async Task Start(){
   EventHandler<CoreWebView2NavigationStartingEventArgs> navigationHandler=null;
   EventHandler<CoreWebView2NewWindowRequestedEventArgs> newWindowHandler=null;
   try{
    // CreationProperties only take effect if set before EnsureCoreWebView2Async, and private mode
    // keeps no browsing data between sessions.
    web.CreationProperties=new CoreWebView2CreationProperties{UserDataFolder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BADASS-VPN","PaymentView"),IsInPrivateModeEnabled=true};
    await web.EnsureCoreWebView2Async();
    // The form may have closed during the await, so setup stops there.
    if(IsDisposed)return;
    web.CoreWebView2.Settings.AreDevToolsEnabled=false;
    web.CoreWebView2.Settings.IsWebMessageEnabled=false;
    web.CoreWebView2.Settings.AreHostObjectsAllowed=false;
    web.CoreWebView2.DownloadStarting+=(sender,e)=>{e.Cancel=true;};
    web.CoreWebView2.PermissionRequested+=(sender,e)=>{e.State=CoreWebView2PermissionState.Deny;};
    web.CoreWebView2.NavigationStarting+=navigationHandler=(sender,e)=>{
     // Navigations whose URL does not parse or is not https are cancelled.
     Uri uri;if(!Uri.TryCreate(e.Uri,UriKind.Absolute,out uri)||uri.Scheme!="https"){e.Cancel=true;return;}
     // Close is queued with BeginInvoke, so the form closes after this WebView2 event handler
     // returns rather than inside it.
     if(uri.Host=="pay.example"&&uri.AbsolutePath=="/badass/payment-return.html"){e.Cancel=true;BeginInvoke(new Action(Close));}
    };
    web.CoreWebView2.NewWindowRequested+=newWindowHandler=(sender,e)=>{
     // A pop-up is never given its own window; an https target loads in this same view instead.
     e.Handled=true;Uri uri;if(Uri.TryCreate(e.Uri,UriKind.Absolute,out uri)&&uri.Scheme=="https")web.CoreWebView2.Navigate(uri.AbsoluteUri);
    };
    // The token goes in the URL fragment, escaped with Uri.EscapeDataString.
    web.CoreWebView2.Navigate("https://pay.example/badass/widget.html#token="+Uri.EscapeDataString(token));
   }catch{if(!IsDisposed){MessageBox.Show(this,"Не удалось открыть встроенную форму оплаты. Повторите установку BADASS VPN для восстановления компонента браузера.","BADASS VPN");Close();}}
  }
 }

 internal static class Program {
  [STAThread]
  private static int Main(string[] args) {
   // Diagnostic modes return before the mutex is taken, so they can run while the app is open.
   if(args.Length==2&&args[0]=="--self-test")return SelfTests.Run(args[1]);
   if(args.Length==2&&args[0]=="--ui-smoke")return SelfTests.UiSmoke(args[1]);
   if(args.Length==1&&args[0]=="--api-probe")return SelfTests.ApiProbe();
   if(args.Length==2&&args[0]=="--connection-preview")return SelfTests.ConnectionPreview(args[1]);
   if(args.Length==2&&args[0]=="--status-probe")return SelfTests.StatusProbe(args[1]);
   if(args.Length==2&&args[0]=="--validate-config") {
    // Only the protocol name and peer count are printed, and a rejection prints no details.
    try {SafeConfig c=ConfigParser.ReadFile(args[1]);Console.WriteLine("PASS config parsed; protocol="+(c.IsAmnezia?"AmneziaWG":"WireGuard")+"; peers="+c.PeerCount);return 0;}
    catch {Console.WriteLine("FAIL config rejected (no configuration values logged)");return 1;}
   }
   Application.EnableVisualStyles();
   Application.SetCompatibleTextRenderingDefault(false);
   // WaitOne(0) returns at once, and the "Local\" name limits the app to one instance per user
   // session.
   using(var instance=new Mutex(false,"Local\\BADASS-VPN-Desktop")){
    if(!instance.WaitOne(0)) {MessageBox.Show("BADASS VPN уже открыт.","BADASS VPN");return 0;}
    try { Application.Run(new MainForm()); } finally { instance.ReleaseMutex(); }
   }
   return 0;
  }
 }
}
