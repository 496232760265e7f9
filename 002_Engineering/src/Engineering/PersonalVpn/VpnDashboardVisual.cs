/*
 * Builds the personal VPN window around controls supplied by the caller, keeps it in step with
 * connection state, and measures traffic on the VPN interface. Build lays out a navy side rail and
 * a scrolling column that holds login, dashboard and help stacks. A render delegate picks the
 * visible stack from the connected, pending and busy callbacks. A one-second timer calls render
 * and, while connected and idle, reads a TrafficSample off the UI thread through
 * WindowsVpnTraffic.Read. It passes the sample to a TrafficAccumulator, whose TrafficReading fills
 * the metric labels, and the accumulator is reset once the connection stops being active.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;

namespace Engineering.PersonalVpn {
internal static class VpnDashboardVisual {
static readonly Color Navy = Color.FromArgb(19,45,66), Muted = Color.FromArgb(91,105,116), Line = Color.FromArgb(220,226,230), Gold = Color.FromArgb(195,161,106);
/// <summary>
/// UseMnemonic is off, so ampersands in account names or hints are drawn as typed rather than
/// treated as access keys.
/// </summary>
static Label Text(string name,string value,float size,bool bold=false){return new Label{Name=name,Text=value,AutoSize=true,ForeColor=Navy,Font=new Font("Microsoft YaHei UI",size,bold?FontStyle.Bold:FontStyle.Regular),UseMnemonic=false,Margin=new Padding(0,3,0,3)};}
static TableLayoutPanel Stack(string name){var p=new TableLayoutPanel{Name=name,ColumnCount=1,AutoSize=true,Dock=DockStyle.Top,Margin=new Padding(0),Padding=new Padding(0)};p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));return p;}
/// <summary>
/// Adds the control as a new auto-sized row, using RowCount before the increment as its index, so
/// rows appear in call order. The bottom argument sets the gap below the control.
/// </summary>
static void Add(TableLayoutPanel panel,Control c,int bottom=12){int row=panel.RowCount++;panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));c.Dock=DockStyle.Fill;c.Margin=new Padding(0,0,0,bottom);panel.Controls.Add(c,0,row);}
/// <summary>
/// Primary buttons are navy with white text and no border, and others are white with a one-pixel
/// border in the Line colour. With AutoSize off, the height stays at 42.
/// </summary>
static void Style(Button b,string title,bool primary=false){b.Text=title;b.AutoSize=false;b.Height=42;b.MinimumSize=new Size(0,42);b.Font=new Font("Microsoft YaHei UI",10,primary?FontStyle.Bold:FontStyle.Regular);b.FlatStyle=FlatStyle.Flat;b.FlatAppearance.BorderColor=Line;b.FlatAppearance.BorderSize=primary?0:1;b.BackColor=primary?Navy:Color.White;b.ForeColor=primary?Color.White:Navy;b.UseVisualStyleBackColor=false;}
static void Rule(TableLayoutPanel p){Add(p,new Panel{Height=1,MinimumSize=new Size(0,1),BackColor=Line},16);}
/// <summary>
/// The caller creates and wires the text boxes, labels and buttons, and Build only names, styles
/// and places them. The Func callbacks are read on every render and tick, and hide runs only when
/// busy returns false.
/// </summary>
internal static void Build(Form form,TextBox username,TextBox password,Label detail,Button connect,Button disconnect,Button recovery,Label permission,Button permissionCheck,Func<bool> connected,Func<bool> pending,Func<bool> busy,Action hide){
// Layout is suspended while controls are added and resumed once at the end.
form.SuspendLayout();
form.ClientSize=new Size(960,680);form.MinimumSize=new Size(780,570);form.AutoScaleMode=AutoScaleMode.Dpi;form.Font=new Font("Microsoft YaHei UI",10);form.BackColor=Color.White;form.StartPosition=FormStartPosition.CenterScreen;
var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Margin=new Padding(0)};
root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,192));
root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
var rail=new Panel{Dock=DockStyle.Fill,BackColor=Navy,Padding=new Padding(18,25,18,18)};
var navigation=Stack("vpn-navigation");
var brand=new PictureBox{Name="vpn-brand",Height=60,MinimumSize=new Size(0,60),SizeMode=PictureBoxSizeMode.Zoom};
// The image is copied into a new Bitmap so the stream and decoded image can be disposed here, and
// the copy is disposed with the form. If the resource is absent, the picture box stays empty.
using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("engineering-brand.png"))
if(stream!=null)using(var image=Image.FromStream(stream))brand.Image=new Bitmap(image);Add(navigation,brand,8);
var brandText=Text("brand-title","工程协同",20,true);brandText.ForeColor=Color.White;Add(navigation,brandText,0);
var productText=Text("product-title","个人 VPN",12);productText.ForeColor=Color.LightGray;Add(navigation,productText,20);
Add(navigation,new Panel{Height=2,MinimumSize=new Size(0,2),BackColor=Gold},24);
var connectionNav=new Button{Name="connection-navigation"};Style(connectionNav,"连接",true);connectionNav.BackColor=Color.FromArgb(35,70,94);Add(navigation,connectionNav,8);
var helpNav=new Button{Name="help-navigation"};Style(helpNav,"帮助与恢复",true);Add(navigation,helpNav,12);
rail.Controls.Add(navigation);
var account=Text("current-account","尚未登录",10);account.ForeColor=Color.White;account.Dock=DockStyle.Bottom;account.AutoSize=false;account.Height=52;rail.Controls.Add(account);
root.Controls.Add(rail,0,0);
var scroll=new Panel{Dock=DockStyle.Fill,AutoScroll=true,Padding=new Padding(30,24,30,24)};
var content=Stack("vpn-main");scroll.Controls.Add(content);root.Controls.Add(scroll,1,0);
var heading=Text("connection-headline","登录个人 VPN",23,true);Add(content,heading,8);
detail.Name="connection-detail";detail.AutoSize=true;detail.Font=new Font("Microsoft YaHei UI",10);detail.ForeColor=Muted;detail.Text=PersonalVpnVisual.InitialDetail;detail.UseMnemonic=false;Add(content,detail,18);
var credentials=Stack("vpn-login");
Add(credentials,Text("username-label","VPN 账号",10),5);username.Name="vpn-username";username.AccessibleName="VPN 账号";username.Font=new Font("Microsoft YaHei UI",12);Add(credentials,username,16);
Add(credentials,Text("password-label","VPN 密码",10),5);password.Name="vpn-password";password.AccessibleName="VPN 密码";password.UseSystemPasswordChar=true;password.Font=new Font("Microsoft YaHei UI",12);Add(credentials,password,8);
// Unchecking masks the password again. Render also unchecks the box whenever a connection is
// active or work is busy.
var visibility=new CheckBox{Text="显示密码",AutoSize=true,ForeColor=Muted};visibility.CheckedChanged+=delegate{password.UseSystemPasswordChar=!visibility.Checked;};Add(credentials,visibility,18);
connect.Name="vpn-connect";Style(connect,"登录并连接",true);Add(credentials,connect,12);
Add(credentials,Text("login-account-hint","VPN 与业务账号分别登录 · 同一时间仅一台设备在线",9),10);
Add(content,credentials,10);
var dashboard=Stack("vpn-dashboard");
var metrics=new TableLayoutPanel{ColumnCount=4,RowCount=1,AutoSize=true,Dock=DockStyle.Top};
for(var i=0;i<4;i++)metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25));
string[] titles={"上传速率","下载速率","本次统计上传","本次统计下载"};
var values=new Label[4];
// The values array holds the value labels in title order: upload rate, download rate, session
// upload, session download. The timer writes them by index.
for(var i=0;i<4;i++){var cell=Stack("metric-"+i);cell.Padding=new Padding(0,8,12,12);Add(cell,Text("metric-label-"+i,titles[i],10),3);values[i]=Text("metric-value-"+i,"暂无数据",16,true);Add(cell,values[i],0);metrics.Controls.Add(cell,i,0);}
Add(dashboard,metrics,4);Add(dashboard,Text("traffic-scope","仅统计本 VPN 接口；累计值自本次窗口开始采样",9),16);Rule(dashboard);
// The machine name is read once, when the window is built.
var address=Text("vpn-address","专网地址：暂无数据",11);var elapsed=Text("traffic-duration","统计时长：暂无数据",11);var device=Text("vpn-device","当前设备："+Environment.MachineName,11);Add(dashboard,address,8);Add(dashboard,elapsed,8);Add(dashboard,device,16);
var hideButton=new Button{Name="hide-to-tray"};Style(hideButton,"收起到托盘",true);hideButton.Click+=delegate{if(!busy())hide();};Add(dashboard,hideButton,12);
Add(content,dashboard,10);
var help=Stack("vpn-help");Add(help,Text("help-title","帮助与恢复",17,true),12);
permission.Name="windows-permission-detail";permission.AutoSize=true;permission.ForeColor=Muted;Add(help,permission,12);
permissionCheck.Name="windows-permission-recheck";Style(permissionCheck,"重新检测 Windows 权限");Add(help,permissionCheck,12);
Add(help,Text("window-help","关闭窗口可收起到托盘，不会主动断开 VPN。\n连接、断开和恢复仍按原流程确认授权。",10),12);
// Clicks the first item of the form's context menu when one exists and nothing is busy; no update
// logic lives here.
var updateButton=new Button();Style(updateButton,"检查更新");updateButton.Click+=delegate{if(!busy()&&form.ContextMenuStrip!=null&&form.ContextMenuStrip.Items.Count>0)form.ContextMenuStrip.Items[0].PerformClick();};Add(help,updateButton,12);
Add(content,help,12);
recovery.Name="vpn-recovery";Style(recovery,"忘记 VPN 密码？使用管理员恢复码");Add(content,recovery,12);Rule(content);
disconnect.Name="vpn-disconnect";Style(disconnect,"断开并退出 VPN 账号");disconnect.ForeColor=Color.FromArgb(160,45,45);Add(content,disconnect,10);
Add(content,Text("vpn-footer","工程协同 · 同一时间仅一台设备在线",9),0);
// State shared by the delegates: helpShown selects help, wasActive holds the previous render's
// state to detect a disconnect, reading prevents overlapping samples, and disposed stops late tick
// work.
bool helpShown=false,wasActive=false,reading=false,disposed=false;
var accumulator=new TrafficAccumulator();
Action layout=delegate{
    // The content width follows the scroll panel minus padding and a reserved scrollbar width,
    // with a floor of 360. For example, a width of 800 with 30+30 padding and a 17-pixel scrollbar
    // gives 723.
    content.Width=Math.Max(360,scroll.ClientSize.Width-scroll.Padding.Horizontal-SystemInformation.VerticalScrollBarWidth);
    // Capping the width makes these auto-sized labels wrap instead of widening the column.
    detail.MaximumSize=new Size(content.Width,0);permission.MaximumSize=new Size(content.Width,0);
};
scroll.ClientSizeChanged+=delegate{layout();};
Action render=delegate{
    bool active=connected()||pending();if((active||busy())&&visibility.Checked)visibility.Checked=false;
    // Exactly one stack shows: help when selected, otherwise the dashboard when active and the
    // login form when not.
    credentials.Visible=!helpShown&&!active;dashboard.Visible=helpShown?false:active;
    help.Visible=helpShown;
    // The headline is chosen in priority order: help, busy, connected, pending, signed out.
    heading.Text=helpShown?"帮助与恢复":busy()?"正在核对连接":connected()?"公司专网已连接":pending()?"业务路径待确认":"登录个人 VPN";
    heading.ForeColor=connected()&&!busy()?Color.FromArgb(25,109,54):Navy;
    account.Text=active?username.Text:"尚未登录";
    hideButton.Enabled=!busy();
    // Values are cleared only on the change from active to inactive, so old totals and the address
    // do not carry into the next session.
    if(!active && wasActive)
    {
        accumulator.Reset();
        foreach(var v in values)v.Text="暂无数据";
        address.Text="专网地址：暂无数据";
        elapsed.Text="统计时长：暂无数据";
    }
    wasActive=active;
};
connectionNav.Click+=delegate{helpShown=false;render();};
helpNav.Click+=delegate{helpShown=true;render();};
// Any change to the detail text triggers a render.
detail.TextChanged+=delegate{render();};
var timer=new System.Windows.Forms.Timer{Interval=1000};
timer.Tick+=async delegate{
    render();
    // Render runs on every tick, but sampling is skipped while hidden, disconnected, busy or still
    // reading.
    if(reading||!form.Visible||!connected()||busy())return;
    reading=true;
    try
    {
        // Runs on a pool thread so the interface and service queries stay off the UI thread. The
        // handler resumes on the UI thread to update the labels.
        TrafficSample sample=await Task.Run(()=>WindowsVpnTraffic.Read());
        // Rechecked after the await, since the form may have closed or the connection dropped
        // during the read.
        if(disposed||form.IsDisposed||!connected())return;
        var r=accumulator.Accept(sample);
        // Rates need two usable consecutive samples, while totals need only one valid sample.
        values[0].Text=r.RateAvailable? TrafficAccumulator.Bytes(r.TxRate)+"/s":"暂无数据";
        values[1].Text=r.RateAvailable? TrafficAccumulator.Bytes(r.RxRate)+"/s":"暂无数据";
        values[2].Text=r.Available? TrafficAccumulator.Bytes(r.Tx):"暂无数据";
        values[3].Text=r.Available? TrafficAccumulator.Bytes(r.Rx):"暂无数据";
        address.Text="专网地址："+(r.Available?r.Address:"暂无数据");
        // Hours are counted in full, so a session of 25 hours displays as 25:00:00.
        elapsed.Text="统计时长："+(r.Available? ((long)TimeSpan.FromMilliseconds(r.ElapsedMs).TotalHours).ToString("00")+TimeSpan.FromMilliseconds(r.ElapsedMs).ToString(@"\:mm\:ss"):"暂无数据");
    }
    finally{reading=false;}
};
form.Controls.Add(root);
// disposed lets a tick already in flight exit after its await.
form.Disposed+=delegate{disposed=true;timer.Stop();timer.Dispose();if(brand.Image!=null)brand.Image.Dispose();};
form.ResumeLayout(true);
// The first layout and render run before the first tick, so the right stack shows at once.
layout();render();timer.Start();
}}
/// <summary>
/// Read sets Identity to the service process id and interface id, and AtMs to a Stopwatch time in
/// milliseconds.
/// </summary>
internal sealed class TrafficSample{internal string Identity,Address;internal long Rx,Tx,AtMs;}
internal sealed class TrafficReading{internal bool Available,RateAvailable;internal string Address="暂无数据";internal double RxRate,TxRate;internal long Rx,Tx,ElapsedMs;}
/// <summary>
/// Turns cumulative interface counters into running totals since sampling began plus per-second
/// rates. The totals survive counter drops.
/// </summary>
internal sealed class TrafficAccumulator
{
    TrafficSample previous;
    /// <summary>
    /// A start of -1 means no sample yet; rx and tx count the bytes added since start.
    /// </summary>
    long rx,tx,start=-1;
    internal void Reset(){previous=null;rx=tx=0;start=-1;}
    internal TrafficReading Accept(TrafficSample sample)
    {
        // An invalid sample clears all state and returns an unavailable reading.
        if(sample==null||sample.Rx<0||sample.Tx<0||sample.AtMs < 0||string.IsNullOrEmpty(sample.Identity)){Reset();return new TrafficReading();}
        var r=new TrafficReading{Available=true,Address=sample.Address};
        // No delta is added when there is no previous sample, the identity changed, a counter went
        // backwards or time did not advance; the sample only becomes the new baseline. Totals and
        // start are zeroed only when the identity changes.
        if(previous==null||previous.Identity!=sample.Identity||sample.Rx<previous.Rx||sample.Tx<previous.Tx||sample.AtMs<=previous.AtMs)
        {
            if(previous!=null&&previous.Identity!=sample.Identity){rx=tx=0;start=sample.AtMs;}
            if(start<0)start=sample.AtMs;
            previous=sample;r.Rx=rx;r.Tx=tx;r.ElapsedMs=Math.Max(0,sample.AtMs-start);return r;
        }
        long rd=sample.Rx-previous.Rx,td=sample.Tx-previous.Tx,ms=sample.AtMs-previous.AtMs;
        // Reset instead of letting the long totals overflow.
        if(rx>long.MaxValue-rd||tx>long.MaxValue-td){Reset();return new TrafficReading();}
        rx+=rd;tx+=td;r.Rx=rx;r.Tx=tx;r.ElapsedMs=Math.Max(0,sample.AtMs-start);
        // Rates are given only for gaps of up to five seconds, though longer gaps still add to the
        // totals. For example, 2,048,000 bytes in 1000 ms gives 2,048,000 B/s.
        if(ms<=5000){r.RateAvailable=true;r.RxRate=rd*1000.0/ms;r.TxRate=td*1000.0/ms;}
        previous=sample;
        return r;
    }
    /// <summary>
    /// Divides by 1024 until below 1024 or at TB, showing one decimal above bytes. For example,
    /// 1,572,864 becomes 1.5 MB and 500 stays 500 B.
    /// </summary>
    internal static string Bytes(double value)
    {
        if(double.IsNaN(value)||double.IsInfinity(value)||value<0)return "暂无数据";
        string[] u={"B","KB","MB","GB","TB"};int i=0;
        while(value>=1024 && i<u.Length-1){value/=1024;i++;}
        return value.ToString(i==0?"0":"0.0",CultureInfo.InvariantCulture)+" "+u[i];
    }
}
internal static class WindowsVpnTraffic
{
    /// <summary>
    /// Returns null whenever no sample can be taken, including on any exception; Accept then
    /// resets.
    /// </summary>
    internal static TrafficSample Read()
    {
        try
        {
            var a=WindowsServiceObservation.Snapshot();
            // Requires service state 4 and a non-zero process id.
            if(a.State!=4||a.Pid==0)return null;
            // Keeps interfaces that are up and have exactly one unicast address with the
            // 10.144.144. prefix other than 10.144.144.1.
            var candidates=NetworkInterface.GetAllNetworkInterfaces().Where(n=>n.OperationalStatus==OperationalStatus.Up)
                .Select(n=>new {Nic=n,Addresses=n.GetIPProperties().UnicastAddresses.Select(x=>x.Address.ToString())
                    .Where(x=>x.StartsWith("10.144.144.",StringComparison.Ordinal) && x!="10.144.144.1").ToArray()})
                .Where(x=>x.Addresses.Length==1).ToArray();
            // No match, or more than one, gives no sample.
            if(candidates.Length!=1)return null;
            var match=candidates[0];var s=match.Nic.GetIPv4Statistics();
            // A second snapshot confirms that the same process was running while the counters were
            // read; if it differs, the sample is discarded.
            var b=WindowsServiceObservation.Snapshot();
            if(b.State!=4||b.Pid!=a.Pid)return null;
            return new TrafficSample{Identity=a.Pid+":"+match.Nic.Id,Address=match.Addresses[0],Rx=s.BytesReceived,Tx=s.BytesSent,AtMs=Stopwatch.GetTimestamp()*1000/Stopwatch.Frequency};
        }
        catch{return null;}
    }
}
}
