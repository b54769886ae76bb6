/*
 * Hosts a web-based board page inside a WPF window through WebView2 and links the page and the
 * window with JSON messages. Main starts the application and opens BoardWindow, which maps a
 * virtual host onto the local content folder, blocks other navigation and reacts to the actions
 * the page sends. Closing is a two-step exchange: the first close request is cancelled and the
 * page is asked to save, and the page's reply then allows the close. Store update checks are
 * limited to one every five minutes, and Native sets window style bits and sends key events
 * through user32.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
namespace ObtaNex { public static class Program { public static string Root = AppDomain.CurrentDomain.BaseDirectory;
/// <summary>
/// Every exception that reaches the dispatcher is shown and marked handled, so the application
/// keeps running.
/// </summary>
static System.Windows.Threading.DispatcherUnhandledExceptionEventHandler ReportUnhandled=delegate(object s,System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e){MessageBox.Show(e.Exception.Message,"ObtaNex");e.Handled=true;};
/// <summary>
/// The application ends when this BoardWindow closes; hiding it for desktop mode does not end it.
/// </summary>
[STAThread]public static void Main(string[] args){var application=new Application();application.ShutdownMode=ShutdownMode.OnMainWindowClose;application.DispatcherUnhandledException+=ReportUnhandled;application.Run(new BoardWindow(args));}}
/// <summary>
/// The loop stops one short of the end so that "--profile" always has a value, and a later flag
/// overrides an earlier one. Before the page reports ready, closing goes through at once; after
/// that, the "close-ready" reply is needed first.
/// </summary>
public class BoardWindow:Window{WebView2 web;Desktop desktop;string profile;bool webReady,allowClose;public BoardWindow(string[] args){Title="ObtaNex Tableau";Width=1100;Height=760;MinWidth=380;MinHeight=420;Icon=new System.Windows.Media.Imaging.BitmapImage(new Uri(Path.Combine(Program.Root,@"contenu\tableau\app-icon.png")));WindowStyle=WindowStyle.SingleBorderWindow;ResizeMode=ResizeMode.CanResize;WindowState=WindowState.Normal;WindowStartupLocation=WindowStartupLocation.CenterScreen;profile=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ObtaNex","Tableau","Profil");for(int i=0;i<args.Length-1;i++) if(args[i]=="--profile") profile=Path.GetFullPath(args[i+1]);web=new WebView2();Content=web;Closing+=delegate(object s,CancelEventArgs e){if(webReady&&!allowClose){e.Cancel=true;web.CoreWebView2.PostWebMessageAsJson("{\"action\":\"save-before-close\"}");}};Loaded+=Initialize;Closed+=delegate{webReady=false;if(desktop!=null)desktop.Dispose();web.Dispose();};Activated+=delegate{CheckStoreUpdates();};}
/// <summary>
/// The environment is created with the profile folder before EnsureCoreWebView2Async, and mapping,
/// settings, script and handlers are all set before Source, so the first page load sees them. A
/// failure closes the window, which ends the application.
/// </summary>
async void Initialize(object sender,RoutedEventArgs e){try{var env=await CoreWebView2Environment.CreateAsync(null,profile,null);await web.EnsureCoreWebView2Async(env);web.CoreWebView2.SetVirtualHostNameToFolderMapping("tableau.obtanex.test",Path.Combine(Program.Root,"contenu"),CoreWebView2HostResourceAccessKind.DenyCors);web.CoreWebView2.Settings.AreDefaultContextMenusEnabled=false;web.CoreWebView2.Settings.IsStatusBarEnabled=false;await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("Object.defineProperty(window,'__VALLEDEX_DESKTOP__',{value:true});");web.CoreWebView2.WebMessageReceived+=Message;web.CoreWebView2.NavigationStarting+=delegate(object s,CoreWebView2NavigationStartingEventArgs n){if(!n.Uri.StartsWith("https://tableau.obtanex.test/",StringComparison.OrdinalIgnoreCase)&&!n.Uri.StartsWith("blob:"))n.Cancel=true;};web.Source=new Uri("https://tableau.obtanex.test/tableau/index.html");}catch(WebView2RuntimeNotFoundException){MessageBox.Show("Microsoft Edge WebView2 est nécessaire. Il est disponible sur le site officiel Microsoft.","ObtaNex");Close();}catch(Exception err){MessageBox.Show(err.Message,"Ouverture du tableau");Close();}}
/// <summary>
/// Messages from any other origin are ignored, and a missing or unknown action does nothing.
/// Desktop is created once, reused on later "desktop" messages, and the board is hidden while it
/// shows.
/// </summary>
void Message(object sender,CoreWebView2WebMessageReceivedEventArgs e){if(!e.Source.StartsWith("https://tableau.obtanex.test/",StringComparison.OrdinalIgnoreCase))return;try{var data=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(e.WebMessageAsJson);string action=data.ContainsKey("action")?Convert.ToString(data["action"]):"";if(action=="ready"){webReady=true;CheckStoreUpdates();}else if(action=="install-store-update"){InstallStoreUpdate();}else if(action=="close-ready"){allowClose=true;Close();}else if(action=="save-error"){MessageBox.Show("La sauvegarde a échoué. Enregistre le fichier de séance avant de fermer.","ObtaNex");}else if(action=="desktop"){if(desktop==null)desktop=new Desktop(this);desktop.Configure(data);Hide();desktop.Show();}else if(action=="keyboard"){TryKeyboard();}else if(action=="quit")Close();}catch(Exception err){MessageBox.Show(err.Message,"ObtaNex");}}
/// <summary>
/// Posts made before "ready", or after Closed resets webReady, are dropped without error.
/// </summary>
void PostUpdate(object data){if(webReady&&web.CoreWebView2!=null)web.CoreWebView2.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(data));}
internal void UpdateDesktopPreferences(object data){PostUpdate(data);}
/// <summary>
/// The next check time is set before awaiting, so repeated Activated events within five minutes
/// start no overlapping checks. If ForWindow returns null, nothing is posted and the check is
/// retried after five minutes.
/// </summary>
DateTime nextStoreCheck;StoreUpdates storeUpdates;async void CheckStoreUpdates(){if(!webReady||DateTime.UtcNow<nextStoreCheck||(storeUpdates!=null&&storeUpdates.Busy))return;nextStoreCheck=DateTime.UtcNow.AddMinutes(5);try{storeUpdates=storeUpdates??StoreUpdates.ForWindow(new WindowInteropHelper(this).Handle);if(storeUpdates==null)return;bool available=await storeUpdates.Check();PostUpdate(new{action="store-update-available",available=available});}catch(Exception){}}
/// <summary>
/// Completed counts as ready, Canceled counts as neither ready nor an error, and any other state is
/// an error. A result is always posted, with both flags false when no check object exists or it is
/// busy.
/// </summary>
async void InstallStoreUpdate(){bool ready=false;bool error=false;try{if(storeUpdates!=null&&!storeUpdates.Busy){var state=await storeUpdates.Install();ready=state==Windows.Services.Store.StorePackageUpdateState.Completed;error=!ready && state!=Windows.Services.Store.StorePackageUpdateState.Canceled;}}catch(TaskCanceledException){}catch(Exception){error=true;}PostUpdate(new{action="store-update-result",ready=ready,error=error});}
/// <summary>
/// The window is restored from minimized before Activate so that the board comes to the front.
/// </summary>
public void ReturnToBoard(){if(desktop!=null)desktop.Hide();Show();if(WindowState==WindowState.Minimized)WindowState=WindowState.Normal;Activate();}
internal static void TryKeyboard(){try{Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"osk.exe")){UseShellExecute=true});}catch{MessageBox.Show("Le clavier Windows n’a pas pu être ouvert.","Clavier");}}}
internal static class Native {
[DllImport("user32.dll")] static extern int GetWindowLong(IntPtr h,int index);
[DllImport("user32.dll")] static extern int SetWindowLong(IntPtr h,int index,int value);
[DllImport("user32.dll")] static extern void keybd_event(byte key,byte scan,uint flags,UIntPtr extra);
/// <summary>
/// A window without a handle yet is left unchanged. The 0x08000000 bit is always set, and bit 32 is
/// added or cleared according to enabled.
/// </summary>
public static void ClickThrough(Window w,bool enabled){IntPtr h=new WindowInteropHelper(w).Handle;if(h==IntPtr.Zero)return;int styles=GetWindowLong(h,-20);styles|=0x08000000;styles=enabled?(styles|32):(styles&~32);SetWindowLong(h,-20,styles);}
/// <summary>
/// The hook answers only message 0x21, returning 3 and marking it handled, and passes every other
/// message through.
/// </summary>
public static void NoActivate(Window w){IntPtr h=new WindowInteropHelper(w).Handle;SetWindowLong(h,-20,GetWindowLong(h,-20)|0x08000000);HwndSource source=HwndSource.FromHwnd(h);source.AddHook(delegate(IntPtr hwnd,int msg,IntPtr wp,IntPtr lp,ref bool handled){if(msg==0x21){handled=true;return new IntPtr(3);}return IntPtr.Zero;});}
/// <summary>
/// Key 0x5B is pressed, the key chosen by zoomIn is pressed and released with flags 0 then 2, and
/// 0x5B is released last, so the second key falls inside the first.
/// </summary>
public static void Magnify(bool zoomIn){keybd_event(0x5B,0,0,UIntPtr.Zero);keybd_event(zoomIn?(byte)0xBB:(byte)0xBD,0,0,UIntPtr.Zero);keybd_event(zoomIn?(byte)0xBB:(byte)0xBD,0,2,UIntPtr.Zero);keybd_event(0x5B,0,2,UIntPtr.Zero);}}
public class TextItem{public string Text{get;set;}public string Color{get;set;}public double X{get;set;}public double Y{get;set;}public double Size{get;set;}}
/// <summary>
/// Holds ink as raw bytes together with the positioned text items.
/// </summary>
class Scene{public byte[] Ink;public List<TextItem> Text;}
}
