/*
 * Holds two separate pieces. The first is a loader that accepts a connection file only when its
 * bytes match a fixed SHA-256 and its content names one fixed origin and certificate hash. The
 * second is the WinForms layout of the personal VPN window. PersonalVpnVisual.Build styles and
 * places controls the caller supplies, then keeps the status headline in step with the detail
 * label by passing the label's text through Present, which picks a title and colour pair.
 */
using System;
using System.Drawing;

/// Reviewed, pin-verified endpoint. Values outside this exact schema/hash are unusable.
internal sealed class PinnedBusinessEndpoint {
    internal const string FileName="employee-connection.json";
    /// <summary>
    /// Lowercase hex with no separators, the form Read builds with BitConverter.ToString, dash
    /// removal and lowercasing. Any other byte content fails with BUSINESS_INPUT_HASH.
    /// </summary>
    internal const string ContentSha256="87e40f4478743b24354a0585ed1d01989ec3076e1e2829b3a0163b1c8dbf274c";
    internal readonly string Host;internal readonly string CertificateSha256;internal readonly int Port;
    PinnedBusinessEndpoint(string host,int port,string certificate){Host=host;Port=port;CertificateSha256=certificate;}
    /// <summary>
    /// Each Read failure surfaces as an InvalidOperationException whose message is the code string,
    /// unlike RuntimePolicy, which throws VpnError.
    /// </summary>
    static void Need(bool ok,string code){if(!ok)throw new System.InvalidOperationException(code);}
    internal static PinnedBusinessEndpoint Read(string directory) {
        // GetFullPath resolves relative directories and .. segments first, so the ancestor walk
        // checks the actual chain of parents.
        string path=System.IO.Path.GetFullPath(System.IO.Path.Combine(directory,FileName));
        // Walks from the file's directory up to the root, where GetDirectoryName returns null and
        // ends the loop, rejecting any ancestor marked as a reparse point. GetAttributes throws on
        // a missing ancestor, so a missing directory ends in an IO exception rather than
        // BUSINESS_INPUT_MISSING.
        for(string current=System.IO.Path.GetDirectoryName(path);
            !String.IsNullOrEmpty(current);current=System.IO.Path.GetDirectoryName(current))
            Need((System.IO.File.GetAttributes(current)&System.IO.FileAttributes.ReparsePoint)==0,"BUSINESS_INPUT_REPARSE");
        Need(System.IO.File.Exists(path),"BUSINESS_INPUT_MISSING");
        // The file itself needs its own check because the loop starts at its parent.
        Need((System.IO.File.GetAttributes(path)&System.IO.FileAttributes.ReparsePoint)==0,"BUSINESS_INPUT_REPARSE");
        byte[] bytes;
        // FileShare.Read lets other readers open the file but keeps writers out while the bytes
        // are read.
        using(var stream=new System.IO.FileStream(path,System.IO.FileMode.Open,System.IO.FileAccess.Read,System.IO.FileShare.Read)){
            // The size must be 1 to 4096 bytes, which also makes the int cast below exact.
            Need(stream.Length>0&&stream.Length<=4096,"BUSINESS_INPUT_SIZE");
            bytes=new byte[(int)stream.Length];int offset=0;
            // Read may return fewer bytes than requested, so this loops until the buffer is full.
            // A zero return before that means the file ended early and fails with
            // BUSINESS_INPUT_READ.
            while(offset<bytes.Length){int n=stream.Read(bytes,offset,bytes.Length-offset);Need(n>0,"BUSINESS_INPUT_READ");offset+=n;}
            // Any byte past the recorded length means the file grew during the read.
            Need(stream.ReadByte()==-1,"BUSINESS_INPUT_CHANGED");
        }
        // The hash covers exactly the buffer that is parsed next, so the parsed content is the
        // content that was hashed.
        using(var sha=System.Security.Cryptography.SHA256.Create())Need(System.BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant()==ContentSha256,"BUSINESS_INPUT_HASH");
        // UTF8Encoding(false,true) throws on invalid UTF-8 instead of substituting characters. The
        // serializer returns values as object, hence the Convert calls below.
        var value=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string,object>>(new System.Text.UTF8Encoding(false,true).GetString(bytes));
        // The file must have exactly three keys, matched case-sensitively: format, which must
        // convert to 1, plus origin and certificateSha256. An extra or missing key fails with
        // BUSINESS_INPUT_SCHEMA. A format value that cannot be converted throws from Convert
        // instead.
        Need(value!=null&&value.Count==3&&value.ContainsKey("format")&&Convert.ToInt32(value["format"])==1&&value.ContainsKey("origin")&&value.ContainsKey("certificateSha256"),"BUSINESS_INPUT_SCHEMA");
        // Both values must equal fixed literals. Changing the accepted endpoint therefore also
        // needs a new ContentSha256, or the hash check above fails first.
        Need(Convert.ToString(value["origin"])=="https://10.144.144.1:19845"&&
             Convert.ToString(value["certificateSha256"])=="8ec2ce3602a1deba8e1d2667c00232c7da0562144fdf94e48202405dbc4754e8","BUSINESS_INPUT_IDENTITY");
        // The host and port are the parts of the origin literal just matched, so they always agree
        // with the file.
        return new PinnedBusinessEndpoint("10.144.144.1",19845,Convert.ToString(value["certificateSha256"]));
    }
}

namespace Engineering.PersonalVpn {
    /// <summary>
    /// Immutable result of Present: the headline text, its colour (Ink) and the status card
    /// background (Surface).
    /// </summary>
    internal sealed class VpnStatusPresentation {
        internal readonly string Title; internal readonly Color Ink; internal readonly Color Surface;
        internal VpnStatusPresentation(string title, Color ink, Color surface) { Title = title; Ink = ink; Surface = surface; }
    }

    internal static class PersonalVpnVisual {
        /// <summary>
        /// Build puts this text in the detail label first. Present maps it to the 未连接 title.
        /// </summary>
        internal const string InitialDetail = "VPN 登录只建立私人网络。业务账号仍须在员工端单独登录。";
        internal static readonly Color Navy = Color.FromArgb(0x13, 0x2D, 0x42);
        internal static readonly Color Blue = Color.FromArgb(0x25, 0x63, 0xEB);
        internal static readonly Color Muted = Color.FromArgb(0x65, 0x72, 0x89);
        internal static readonly Color Line = Color.FromArgb(0xE2, 0xE8, 0xF0);
        internal static readonly Color Canvas = Color.FromArgb(0xF3, 0xF8, 0xFD);

        /// <summary>
        /// The tests run in order: exact connected messages, the host-path-pending text, the
        /// disconnect message, in-progress messages, problem keywords, password reset, the initial
        /// text, and then a fallback. Null is treated as empty, and empty text falls through to the
        /// fallback title. A message holding both a problem keyword and 密码已重设 gets the problem
        /// title, because that test runs first.
        /// </summary>
        internal static VpnStatusPresentation Present(string detail) {
            detail = detail ?? "";
            if (detail == "个人 VPN 已连接。请在工程协同员工端使用业务账号登录。" ||
                detail == "个人 VPN 已连接，授权已核对。" ||
                detail == "个人 VPN 已连接，授权与可信业务主机数据路径已核对。" ||
                detail == "个人 VPN 已连接（可信业务主机数据路径已核对）。")
                return new VpnStatusPresentation("已连接", Color.FromArgb(0x16, 0x65, 0x34), Color.FromArgb(0xF0, 0xFD, 0xF4));
            // Compared exactly, so LoginForm must set this text unchanged for the pending title to
            // appear.
            if (detail == LoginForm.HostPathPendingText)
                return new VpnStatusPresentation("业务路径待确认", Color.FromArgb(0x92, 0x40, 0x0E), Color.FromArgb(0xFF, 0xFB, 0xEB));
            if (detail == "已断开并退出 VPN 账号。") return new VpnStatusPresentation("已断开", Muted, Color.White);
            // Any message beginning with 正在 counts as in progress, even if it also contains a
            // problem keyword, because this test runs before the keyword search.
            if (detail.StartsWith("正在", StringComparison.Ordinal) || detail == "请在恢复窗口中操作；不会自动登录。")
                return new VpnStatusPresentation("正在处理", Blue, Color.FromArgb(0xEF, 0xF6, 0xFF));
            // These are ordinal substring searches, so a keyword anywhere in the message selects
            // this title.
            if (detail.Contains("未确认") || detail.Contains("无法") || detail.Contains("错误") ||
                detail.Contains("失败") || detail.Contains("未完成") || detail.Contains("未就绪") ||
                detail.Contains("请重新登录") || detail.Contains("缺少") || detail.Contains("请重试"))
                return new VpnStatusPresentation("需要处理", Color.FromArgb(0x92, 0x40, 0x0E), Color.FromArgb(0xFF, 0xFB, 0xEB));
            if (detail.Contains("密码已重设")) return new VpnStatusPresentation("请重新登录", Blue, Color.FromArgb(0xEF, 0xF6, 0xFF));
            if (detail == InitialDetail) return new VpnStatusPresentation("未连接", Navy, Color.White);
            // Any text not matched above, including the empty string, gets this neutral title.
            return new VpnStatusPresentation("请查看连接提示", Navy, Color.White);
        }

        /// <summary>
        /// UseMnemonic=false keeps an ampersand in the text from being treated as an access-key
        /// marker.
        /// </summary>
        static System.Windows.Forms.Label Label(string name, string text, float size, Color color, bool bold) {
            return new System.Windows.Forms.Label {
                Name=name, Text=text, AutoSize=true, Font=new Font("Microsoft YaHei UI", size, bold?FontStyle.Bold:FontStyle.Regular),
                ForeColor=color, Margin=new System.Windows.Forms.Padding(0), UseMnemonic=false
            };
        }
        /// <summary>
        /// One full-width column and no rows. Add appends rows one at a time, and GrowAndShrink
        /// lets the panel's height follow its children.
        /// </summary>
        static System.Windows.Forms.TableLayoutPanel Stack(string name, System.Windows.Forms.Padding padding) {
            var p=new System.Windows.Forms.TableLayoutPanel{Name=name,ColumnCount=1,RowCount=0,AutoSize=true,AutoSizeMode=System.Windows.Forms.AutoSizeMode.GrowAndShrink,Dock=System.Windows.Forms.DockStyle.Top,Padding=padding,Margin=new System.Windows.Forms.Padding(0)};
            p.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent,100));return p;
        }
        /// <summary>
        /// Puts the child in a new auto-sized row. The post-increment yields the old count as the
        /// row index, e.g. a stack with 2 rows places the child at row 2 and then reports 3.
        /// </summary>
        static void Add(System.Windows.Forms.TableLayoutPanel p,System.Windows.Forms.Control child,System.Windows.Forms.Padding margin) {
            int row=p.RowCount++;p.RowStyles.Add(new System.Windows.Forms.RowStyle());
            child.Margin=margin;child.Dock=System.Windows.Forms.DockStyle.Fill;p.Controls.Add(child,0,row);
        }
        /// <summary>
        /// Draws a one-pixel border inside the card. Width-1 and Height-1 keep the right and bottom
        /// edges on screen, and Math.Max avoids negative sizes when the card is collapsed.
        /// </summary>
        static void Outline(System.Windows.Forms.TableLayoutPanel card) {
            card.BackColor=Color.White;
            card.Paint += delegate(object s,System.Windows.Forms.PaintEventArgs e){
                using(Pen pen=new Pen(Line)) e.Graphics.DrawRectangle(pen,0,0,Math.Max(0,card.Width-1),Math.Max(0,card.Height-1));
            };
        }
        /// <summary>
        /// Primary buttons are blue with bold white text and no border. Others are white with navy
        /// text and a one-pixel Line border. AccessibleName follows the visible text.
        /// </summary>
        static void StyleButton(System.Windows.Forms.Button b,string name,string text,int height,bool primary){
            b.Name=name;b.Text=text;b.Height=height;b.MinimumSize=new Size(0,height);b.AutoSize=false;
            b.FlatStyle=System.Windows.Forms.FlatStyle.Flat;b.BackColor=primary?Blue:Color.White;
            b.ForeColor=primary?Color.White:Navy;b.Font=new Font("Microsoft YaHei UI",primary?10.75F:10F,primary?FontStyle.Bold:FontStyle.Regular);
            b.UseVisualStyleBackColor=false;b.FlatAppearance.BorderSize=primary?0:1;b.FlatAppearance.BorderColor=Line;
            b.Padding=new System.Windows.Forms.Padding(8,0,8,0);b.AccessibleName=text;b.UseMnemonic=false;
        }
        /// <summary>
        /// tab becomes TabIndex; Build passes 0 for username and 1 for password, ahead of the
        /// buttons' 2 to 5.
        /// </summary>
        static void StyleInput(System.Windows.Forms.TextBox box,string name,string label,int tab){
            box.Name=name;box.AccessibleName=label;box.TabIndex=tab;box.Font=new Font("Microsoft YaHei UI",11.25F);
            box.ForeColor=Navy;box.BackColor=Color.White;box.BorderStyle=System.Windows.Forms.BorderStyle.FixedSingle;
            box.Dock=System.Windows.Forms.DockStyle.Fill;box.Margin=new System.Windows.Forms.Padding(0);
        }
        /// <summary>
        /// Copies the embedded image into a new Bitmap so the resource stream can be closed, since
        /// an Image read from a stream depends on that stream. The caller owns the returned Bitmap.
        /// </summary>
        static Image Brand() {
            using(var stream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("engineering-brand.png")) {
                if(stream==null) throw new InvalidOperationException("The reviewed engineering brand resource is missing.");
                using(Image image=Image.FromStream(stream)) return new Bitmap(image);
            }
        }
        /// <summary>
        /// Overload without the permission controls, so Build skips the permission section.
        /// </summary>
        internal static void Build(System.Windows.Forms.Form window,System.Windows.Forms.TextBox username,System.Windows.Forms.TextBox password,
                                   System.Windows.Forms.Label detail,System.Windows.Forms.Button connect,System.Windows.Forms.Button disconnect,
                                   System.Windows.Forms.Button recovery) {
            Build(window,username,password,detail,connect,disconnect,recovery,null,null);
        }
        /// <summary>
        /// The caller creates and wires the controls; this method only names, styles and places
        /// them. Layout stays suspended until the root is attached.
        /// </summary>
        internal static void Build(System.Windows.Forms.Form window,System.Windows.Forms.TextBox username,System.Windows.Forms.TextBox password,
                                   System.Windows.Forms.Label detail,System.Windows.Forms.Button connect,System.Windows.Forms.Button disconnect,
                                   System.Windows.Forms.Button recovery,System.Windows.Forms.Label permissionStatus,
                                   System.Windows.Forms.Button permissionRecheck) {
            // DPI scaling from a 96 DPI base scales the fixed pixel sizes below on high-DPI
            // screens.
            window.SuspendLayout();window.AutoScaleDimensions=new SizeF(96F,96F);window.AutoScaleMode=System.Windows.Forms.AutoScaleMode.Dpi;
            window.ClientSize=new Size(560,720);window.MinimumSize=new Size(480,600);window.StartPosition=System.Windows.Forms.FormStartPosition.CenterScreen;
            window.Font=new Font("Microsoft YaHei UI",10F);window.BackColor=Canvas;window.ForeColor=Navy;

            var root=new System.Windows.Forms.TableLayoutPanel{Name="vpn-shell",Dock=System.Windows.Forms.DockStyle.Fill,ColumnCount=1,RowCount=2,Margin=new System.Windows.Forms.Padding(0)};
            root.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent,100));
            // The header row is a fixed 104 pixels at the design DPI; the content row takes the
            // rest.
            root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute,104));
            root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent,100));
            var header=new System.Windows.Forms.TableLayoutPanel{Name="engineering-header",Dock=System.Windows.Forms.DockStyle.Fill,BackColor=Navy,ColumnCount=2,RowCount=1,Padding=new System.Windows.Forms.Padding(24,16,24,16),Margin=new System.Windows.Forms.Padding(0)};
            // The logo column is 72 pixels wide; the title stack fills what remains.
            header.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute,72));
            header.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent,100));
            var brand=new System.Windows.Forms.PictureBox{Name="engineering-logo",Image=Brand(),SizeMode=System.Windows.Forms.PictureBoxSizeMode.Zoom,Dock=System.Windows.Forms.DockStyle.Fill,Margin=new System.Windows.Forms.Padding(0,0,14,0),TabStop=false,AccessibleName="工程协同标志"};
            header.Controls.Add(brand,0,0);
            var titles=Stack("engineering-titles",new System.Windows.Forms.Padding(0,3,0,0));
            Add(titles,Label("engineering-title","工程协同",21,Color.White,true),new System.Windows.Forms.Padding(0));
            Add(titles,Label("vpn-title","个人 VPN · 同一时间一台设备",9.5F,Color.FromArgb(203,213,225),false),new System.Windows.Forms.Padding(0,4,0,0));
            header.Controls.Add(titles,1,0);root.Controls.Add(header,0,0);
            // AutoScroll gives the content a scrollbar when the window is shorter than the stacked
            // cards.
            var scroll=new System.Windows.Forms.Panel{Name="vpn-content-scroll",Dock=System.Windows.Forms.DockStyle.Fill,AutoScroll=true,BackColor=Canvas,Padding=new System.Windows.Forms.Padding(24,18,24,18),Margin=new System.Windows.Forms.Padding(0)};
            var content=Stack("vpn-content",new System.Windows.Forms.Padding(0));scroll.Controls.Add(content);root.Controls.Add(scroll,0,1);

            var state=Stack("connection-card",new System.Windows.Forms.Padding(18,14,18,14));Outline(state);
            Add(state,Label("connection-caption","连接状态",9,Muted,false),new System.Windows.Forms.Padding(0));
            var headline=Label("connection-headline","未连接",17,Navy,true);headline.AccessibleName="个人 VPN 连接状态";
            Add(state,headline,new System.Windows.Forms.Padding(0,3,0,6));
            // The caller's label is restyled and reset to InitialDetail, which the refresh below
            // reads first.
            detail.Name="connection-detail";detail.AutoSize=true;detail.Font=new Font("Microsoft YaHei UI",9.5F);detail.ForeColor=Muted;detail.Text=InitialDetail;detail.UseMnemonic=false;
            Add(state,detail,new System.Windows.Forms.Padding(0));Add(content,state,new System.Windows.Forms.Padding(0,0,0,14));

            var credentials=Stack("credential-card",new System.Windows.Forms.Padding(18,16,18,16));Outline(credentials);
            Add(credentials,Label("credential-title","登录个人 VPN",13,Navy,true),new System.Windows.Forms.Padding(0,0,0,12));
            Add(credentials,Label("username-label","VPN 账号（与业务账号分开）",9.5F,Muted,false),new System.Windows.Forms.Padding(0,0,0,5));
            StyleInput(username,"vpn-username","VPN 账号",0);Add(credentials,username,new System.Windows.Forms.Padding(0,0,0,12));
            Add(credentials,Label("password-label","VPN 密码",9.5F,Muted,false),new System.Windows.Forms.Padding(0,0,0,5));
            // UseSystemPasswordChar hides the typed password behind the system mask character.
            StyleInput(password,"vpn-password","VPN 密码",1);password.UseSystemPasswordChar=true;Add(credentials,password,new System.Windows.Forms.Padding(0,0,0,16));
            StyleButton(connect,"vpn-connect","登录并连接个人 VPN",44,true);connect.TabIndex=2;Add(credentials,connect,new System.Windows.Forms.Padding(0,0,0,8));
            StyleButton(disconnect,"vpn-disconnect","断开并退出 VPN 账号",40,false);disconnect.TabIndex=3;Add(credentials,disconnect,new System.Windows.Forms.Padding(0,0,0,8));
            StyleButton(recovery,"vpn-recovery","忘记 VPN 密码？使用管理员恢复码",38,false);recovery.TabIndex=4;recovery.ForeColor=Blue;recovery.Font=new Font("Microsoft YaHei UI",9.25F);Add(credentials,recovery,new System.Windows.Forms.Padding(0));
            Add(content,credentials,new System.Windows.Forms.Padding(0,0,0,14));

            var help=Stack("vpn-help",new System.Windows.Forms.Padding(2,0,2,0));
            Add(help,Label("vpn-help-title","连接与窗口",9.5F,Navy,true),new System.Windows.Forms.Padding(0,0,0,4));
            Add(help,Label("vpn-help-detail","连接或断开需 Windows 管理员授权。\n关闭窗口可选择收起到托盘；收起后网络检查和重连继续运行。\n网络切换后自动核对授权；切换设备会先结束旧连接。",9F,Muted,false),new System.Windows.Forms.Padding(0));

            // Both permission controls must be supplied for this section to appear. Passing only
            // one leaves both unplaced and unstyled.
            if(permissionStatus!=null&&permissionRecheck!=null){
                permissionStatus.Name="windows-permission-detail";permissionStatus.AutoSize=true;
                permissionStatus.Font=new Font("Microsoft YaHei UI",9F);permissionStatus.ForeColor=Muted;
                permissionStatus.Text="重新检测只核对当前窗口权限，不触发授权或修改连接。";
                permissionStatus.UseMnemonic=false;
                Add(help,permissionStatus,new System.Windows.Forms.Padding(0,10,0,8));
                StyleButton(permissionRecheck,"windows-permission-recheck","重新检测 Windows 权限",38,false);
                permissionRecheck.TabIndex=5;
                Add(help,permissionRecheck,new System.Windows.Forms.Padding(0));
            }
            Add(content,help,new System.Windows.Forms.Padding(0));

            // Auto-sized labels do not wrap on their own, so widths are set by hand: a MaximumSize
            // with zero height caps the width and lets the height grow. The scrollbar width is
            // always reserved. Example: scroll width 560, minus padding 48, minus a 17-pixel
            // scrollbar gives inner 495; the status width is then 495-36=459.
            Action width=delegate{
                int inner=Math.Max(250,scroll.ClientSize.Width-scroll.Padding.Horizontal-System.Windows.Forms.SystemInformation.VerticalScrollBarWidth);
                content.Width=inner;int statusWidth=Math.Max(180,inner-state.Padding.Horizontal);
                detail.MaximumSize=new Size(statusWidth,0);
                if(permissionStatus!=null)permissionStatus.MaximumSize=new Size(statusWidth,0);
                // The help text and subtitle are found by name and capped at their parent's client
                // width minus padding, with a floor of 180.
                foreach(System.Windows.Forms.Label label in new[]{(System.Windows.Forms.Label)help.Controls["vpn-help-detail"],(System.Windows.Forms.Label)titles.Controls["vpn-title"]}) label.MaximumSize=new Size(Math.Max(180,label.Parent.ClientSize.Width-label.Parent.Padding.Horizontal),0);
            };
            scroll.ClientSizeChanged+=delegate{width();};
            // Applies Present's title and colours to the headline and the status card. Because
            // this runs on every TextChanged, callers only need to set detail.Text.
            Action refresh=delegate{VpnStatusPresentation presentation=Present(detail.Text);headline.Text=presentation.Title;headline.ForeColor=presentation.Ink;state.BackColor=presentation.Surface;};
            // Runs once right away so the headline matches InitialDetail before any change.
            detail.TextChanged+=delegate{refresh();};refresh();
            // width runs after ResumeLayout so the scroll panel reports its laid-out client size.
            window.Controls.Add(root);window.ResumeLayout(true);width();
            // The bitmap from Brand is owned here: it is detached from the logo and disposed along
            // with the window.
            window.Disposed+=delegate{Image image=brand.Image;brand.Image=null;if(image!=null)image.Dispose();};
        }
    }
}
