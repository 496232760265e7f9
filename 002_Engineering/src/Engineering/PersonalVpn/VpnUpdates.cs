/*
 * Polls an update manifest over HTTP and shows a hidden top banner on the owner form when a newer
 * version is offered. The banner has a button that opens the offer's download address and a button
 * that hides the notice for twelve hours. Checks start from the form's Shown and Activated events
 * and from a 30-second timer. Automatic checks are throttled to one attempt per five minutes, and
 * a check is skipped while another runs or while the form is hidden or minimized. The parsed offer
 * and the persisted deferral key and expiry together decide, in RefreshBanner, whether the banner
 * shows.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing;
using Timer=System.Windows.Forms.Timer;

namespace Engineering.PersonalVpn {
internal sealed class VpnUpdates:IDisposable{
 private readonly Form owner;
 private readonly Func<bool> mayShow;
 private readonly Timer timer;
 private readonly Panel banner;
 private readonly Label title;
 private readonly Button download,later;
 private readonly string current,preferencePath;
 private bool checking,disposed;
 private CancellationTokenSource active;
 private DateTime lastAttempt=DateTime.MinValue;
 private UpdateOffer offer;
 private string deferredKey="";
 private long deferredUntil;
 internal VpnUpdates(Form form,Func<bool> canShow){
  owner=form;mayShow=canShow;
  var version=System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
  current=version.Major+"."+version.Minor+"."+version.Build;
  preferencePath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"EngineeringVpnUpdates","notice.json");
  // A missing, unreadable or over-2048-byte preference file leaves no deferral: an empty key and a
  // zero expiry. A null key is normalised to empty.
  try{if(File.Exists(preferencePath)&&new FileInfo(preferencePath).Length<=2048){var p=new JavaScriptSerializer().Deserialize<NoticePreference>(File.ReadAllText(preferencePath));deferredKey=p.key??"";deferredUntil=p.until;}}catch{}
  banner=new Panel{Dock=DockStyle.Top,Height=54,BackColor=Color.FromArgb(232,242,255),Padding=new Padding(18,8,18,8),Visible=false};
  title=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,ForeColor=Color.FromArgb(19,47,71),AutoEllipsis=true};
  download=new Button{Text="下载更新",Dock=DockStyle.Right,Width=112};
  later=new Button{Text="稍后提醒",Dock=DockStyle.Right,Width=100};
  // SendToBack puts the banner last in z-order, which WinForms docks first, so it takes the top
  // strip ahead of the form's other docked controls.
  banner.Controls.Add(title);banner.Controls.Add(later);banner.Controls.Add(download);owner.Controls.Add(banner);banner.SendToBack();
  download.Click+=delegate{Download();};later.Click+=delegate{Defer();};
  timer=new Timer{Interval=30000};
  timer.Tick+=delegate{RefreshBanner();Check(false);};
  owner.Shown+=Shown;owner.Activated+=Activated;owner.FormClosed+=Closed;
  timer.Start();
 }
 private void Shown(object sender,EventArgs e){Check(false);}
 private void Activated(object sender,EventArgs e){RefreshBanner();Check(false);}
 private void Closed(object sender,FormClosedEventArgs e){Dispose();}
 private bool Visible(){return !disposed && !owner.IsDisposed && owner.Visible && owner.WindowState!=FormWindowState.Minimized;}
 internal async void Check(bool manual){
  // A manual check skips only the five-minute throttle, not the running or visibility guards.
  // lastAttempt is set before the fetch, so a failed fetch also blocks automatic retries for five
  // minutes.
  if(checking||!Visible()||(!manual&&DateTime.UtcNow-lastAttempt<TimeSpan.FromMinutes(5)))return;
  // The token fires after 10 s, and Fetch's registration then aborts the request.
  checking=true;lastAttempt=DateTime.UtcNow;active=new CancellationTokenSource();active.CancelAfter(10000);
  try{
   var data=await Fetch(active.Token);
   if(disposed)return;
   offer=UpdateOffer.Parse(data,current);RefreshBanner();
   // A manual check that finds an offer clears any deferral, so a postponed banner appears again.
   if(manual){if(offer==null)MessageBox.Show(owner,"当前已是最新个人 VPN（"+current+"）。","检查更新",MessageBoxButtons.OK,MessageBoxIcon.Information);else {deferredKey="";deferredUntil=0;RefreshBanner();}}
  }catch{
   if(manual && !disposed)MessageBox.Show(owner,"暂时无法检查更新，请稍后重试。当前工作可以继续。","检查更新",MessageBoxButtons.OK,MessageBoxIcon.Information);
  }finally{
   checking=false;if(active!=null){active.Dispose();active=null;}
  }
 }
 private static async Task<string> Fetch(CancellationToken cancellation){
  var q=(HttpWebRequest)WebRequest.Create(UpdateOffer.ManifestUrl);
  q.Method="GET";q.AllowAutoRedirect=false;q.Timeout=10000;q.ReadWriteTimeout=10000;q.Accept="application/json";
  q.UserAgent="EngineeringPersonalVPN-UpdateCheck";q.Headers["Cache-Control"]="no-cache";
  using(cancellation.Register(delegate{q.Abort();})){using(var raw=await q.GetResponseAsync()){
   var r=(HttpWebResponse)raw;
   // A declared length above 64 KiB is rejected up front. An unknown length (-1) passes and is
   // bounded by the read loop instead.
   if(r.StatusCode!=HttpStatusCode.OK||r.ContentLength>65536)throw new IOException("UPDATE_HTTP");
   // Strict UTF-8 decoding throws on invalid bytes, and Check handles that like any other failure.
   using(var s=r.GetResponseStream())using(var m=new MemoryStream()){var b=new byte[4096];int n;while(true){n=await s.ReadAsync(b,0,b.Length,cancellation);if(n<=0)break;if(m.Length+n>65536)throw new IOException("UPDATE_LIMIT");m.Write(b,0,n);}return new UTF8Encoding(false,true).GetString(m.ToArray());}
  }}
 }
 private void RefreshBanner(){
  if(disposed)return;long now=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
  banner.Visible=offer!=null && Visible() && mayShow()&& !UpdateOffer.Deferred(offer,deferredKey,deferredUntil,now);
  if(offer!=null)title.Text="个人 VPN有新版本 "+offer.Version+"，当前为 "+current+"。下载解压后运行“安装或更新.exe”，原桌面入口会自动指向新版。";
 }
 private void Defer(){
  // Stores the offer's key and a Unix-millisecond expiry 12 hours ahead. If the write fails, the
  // deferral lasts only for this session.
  if(offer==null)return;deferredKey=offer.Key;deferredUntil=DateTimeOffset.UtcNow.AddHours(12).ToUnixTimeMilliseconds();
  try{Directory.CreateDirectory(Path.GetDirectoryName(preferencePath));File.WriteAllText(preferencePath,new JavaScriptSerializer().Serialize(new NoticePreference{key=deferredKey,until=deferredUntil}),new UTF8Encoding(false));}catch{}
  RefreshBanner();
 }
 private void Download(){
  if(offer==null || !mayShow())return;
  try{Process.Start(new ProcessStartInfo(offer.DownloadUrl){UseShellExecute=true});}catch{MessageBox.Show(owner,"请打开官网 updates.example 下载个人 VPN更新。","下载更新");}
 }
 public void Dispose(){
  if(disposed)return;disposed=true;
  timer.Stop();timer.Dispose();owner.Shown-=Shown;owner.Activated-=Activated;owner.FormClosed-=Closed;
  // Cancelling aborts a pending fetch. Check then sees disposed and neither updates the banner nor
  // shows a message.
  if(active!=null)active.Cancel();
 }
 public sealed class NoticePreference{public string key;public long until;}
}
}
