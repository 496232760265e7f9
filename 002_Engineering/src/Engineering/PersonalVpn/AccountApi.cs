/*
 * Provides a personal VPN client's account plumbing: a dialog for resetting the VPN password with
 * an administrator recovery code, helpers for the wire format, a signed JSON API client and an
 * encrypted local account store. The dialog checks its input, asks for confirmation and hands the
 * normalized username, code and new password to a caller-supplied delegate, which is expected to
 * talk to the service. AccountApi signs requests with a persisted per-user device key: Proof
 * builds the signed body and Post sends JSON and returns the parsed reply or throws VpnError.
 * SecureAccountStore keeps the saved account dictionary that Proof reads its username and refresh
 * token from.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
namespace Engineering.PersonalVpn {
/// <summary>
/// Single-use dialog: after any submission only the cancel button is enabled again, so another
/// attempt needs a new form.
/// </summary>
internal sealed class RecoveryForm : Form {
    private readonly TextBox user = new TextBox(); private readonly TextBox code = new TextBox();
    private readonly TextBox password = new TextBox(); private readonly TextBox repeated = new TextBox();
    private readonly Button submit = new Button(); private readonly Button cancel = new Button();
    private readonly Label result = new Label();
    /// <summary>
    /// Receives username, recovery code and new password in that order; its completion or exception
    /// decides which result text is shown.
    /// </summary>
    private readonly Func<string,string,string,Task> recover;
    /// <summary>
    /// True while the delegate is awaited; it blocks re-entry into Submit and stops the form from
    /// closing mid-request.
    /// </summary>
    private bool running;
    internal RecoveryForm(string username, Func<string,string,string,Task> action){
        recover=action; Text="使用管理员恢复码重设 VPN 密码";
        try{Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{}
        ClientSize=new Size(540,545);MinimumSize=Size;StartPosition=FormStartPosition.CenterParent;Font=new System.Drawing.Font("Microsoft YaHei UI",10);BackColor=System.Drawing.Color.FromArgb(243,248,253);
        var p=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24),ColumnCount=1,RowCount=12};
        p.Controls.Add(new Label{Text="仅恢复个人 VPN 密码",AutoSize=true,Font=new System.Drawing.Font(Font.FontFamily,18,System.Drawing.FontStyle.Bold),ForeColor=System.Drawing.Color.FromArgb(15,39,65)});
        p.Controls.Add(new Label{Text="请先联系主机管理员，在“个人 VPN 账号”中签发恢复码。\n恢复会结束已有账号授权；业务密码不变，恢复后不会自动连接。",AutoSize=true,MaximumSize=new Size(470,0)});
        Add(p,"VPN 账号",user); user.Text=username;
        Add(p,"管理员恢复码（10 分钟内有效）",code); code.UseSystemPasswordChar=true;
        Add(p,"新的 VPN 密码（至少 12 位）",password); password.UseSystemPasswordChar=true;
        Add(p,"再次输入新的 VPN 密码",repeated); repeated.UseSystemPasswordChar=true;
        var row=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill};submit.Text="确认重设 VPN 密码";submit.AutoSize=true;submit.Click+=async(s,e)=>await Submit();
        cancel.Text="取消";cancel.AutoSize=true;cancel.Click+=(s,e)=>Close();row.Controls.Add(submit);row.Controls.Add(cancel);p.Controls.Add(row);
        result.AutoSize=true;result.MaximumSize=new Size(470,0);p.Controls.Add(result);Controls.Add(p);AcceptButton=submit;CancelButton=cancel;
        // Closing during a request is refused so the outcome message is not lost; any other close
        // wipes the secret boxes.
        FormClosing+=(s,e)=>{if(running) e.Cancel=true;else ClearSecrets();};
    }
    private static void Add(TableLayoutPanel p,string title,TextBox box){p.Controls.Add(new Label{Text=title,AutoSize=true,Margin=new Padding(0,8,0,0)});box.Dock=DockStyle.Fill;p.Controls.Add(box);}
    private void ClearSecrets(){code.Clear();password.Clear();repeated.Clear();}
    private async Task Submit(){
        if(running)return;
        // The username is trimmed and lower-cased before validation and sending, so "Alice " and
        // "alice" reach the service the same way; the new password is not trimmed.
        string username=user.Text.Trim().ToLowerInvariant(),recovery=code.Text.Trim(),first=password.Text;
        // A null message means the input passed; any text is shown as-is and nothing is sent.
        string message=PasswordRecovery.Validate(username,recovery,first,repeated.Text);
        if(message!=null){result.Text=message;return;}
        if(MessageBox.Show(this,"确认重设此账号的个人 VPN 密码？已有账号授权将结束，旧连接未确认断开时不会改密码。业务密码不变；完成后请主动登录。","确认 VPN 密码恢复",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
        running=true;user.Enabled=code.Enabled=password.Enabled=repeated.Enabled=submit.Enabled=cancel.Enabled=false;
        // The boxes are emptied before the await, so only the locals hold the code and password
        // during the request.
        result.Text="正在确认旧授权并恢复 VPN 密码，请勿重复提交…";ClearSecrets();
        try{await recover(username,recovery,first);
            result.Text="VPN 密码已重设。请关闭此窗口，用新 VPN 密码主动登录；业务密码保持不变。";
            submit.Visible=false;cancel.Text="完成";user.Text=username;
        }catch(Exception x){result.Text=LoginForm.Reason(x)+" 未自动连接，也未发放新授权。若通信中断，结果可能已生效，请用新密码正常登录或联系管理员核对；不要连续重试恢复。";}
        finally{first=null;recovery=null;ClearSecrets();running=false;cancel.Enabled=true;}
    }
}
/// <summary>
/// Code carries the service's error string or a local one such as AUTH_UNREACHABLE; Body keeps the
/// parsed error reply when there was one.
/// </summary>
internal sealed class VpnError : Exception { public string Code; public Dictionary<string,object> Body; public VpnError(string code,Dictionary<string,object> body=null):base(code){Code=code;Body=body;} }
internal static class Protocol {
    /// <summary>
    /// Missing keys, null values and a null dictionary all yield "", which callers compare against
    /// instead of null.
    /// </summary>
    internal static string Str(Dictionary<string,object> d,string k){object v;return d!=null&&d.TryGetValue(k,out v)&&v!=null?Convert.ToString(v):"";}
    /// <summary>
    /// True only when the value is an actual boolean true; strings such as "true" count as false.
    /// </summary>
    internal static bool Flag(Dictionary<string,object> d,string k){object v;return d!=null&&d.TryGetValue(k,out v)&&v is bool&&(bool)v;}
    /// <summary>
    /// Base64url without padding: 24 random bytes give exactly 32 characters with '-' and '_' in
    /// place of '+' and '/'.
    /// </summary>
    internal static string B64(byte[] b){return Convert.ToBase64String(b).TrimEnd('=').Replace('+','-').Replace('/','_');}
    internal static byte[] Random(int n){var b=new byte[n];using (var r=RandomNumberGenerator.Create())r.GetBytes(b);return b;}
    internal static string DevicePem(CngKey key){
        // A P-256 public blob is an 8-byte header followed by 32-byte X and 32-byte Y, so any
        // other length is rejected.
        var blob=key.Export(CngKeyBlobFormat.EccPublicBlob);if(blob.Length!=72)throw new VpnError("DEVICE_KEY_INVALID");
        byte[] der=new byte[]{0x30,0x59,0x30,0x13,0x06,7,0x2a,0x86,0x48,0xce,0x3d,2,1,6,8,0x2a,0x86,0x48,0xce,0x3d,3,1,7,3,0x42,0,4};
        // The header is dropped and the fixed prefix is joined to the 64 coordinate bytes; line
        // breaks are normalized to "\n".
        byte[] all=der.Concat(blob.Skip(8)).ToArray();return "-----BEGIN PUBLIC KEY-----\n"+Convert.ToBase64String(all,Base64FormattingOptions.InsertLineBreaks).Replace("\r\n","\n")+"\n-----END PUBLIC KEY-----\n";
    }
    /// <summary>
    /// Converts the 64-byte r||s signature from ECDsaCng into the DER form the service receives.
    /// </summary>
    internal static byte[] DerSignature(byte[] ieee){
        if(ieee.Length!=64)throw new VpnError("PROOF_INVALID");
        // DER INTEGER encoding: strip leading zeros but keep one byte, then prepend 0 when the top
        // bit is set so the value stays positive. For example, a 32-byte r starting 00 9A becomes
        // 00 9A plus 30 bytes, encoded as 02 20.
        Func<byte[],byte[]> enc=b=>{int i=0;while(i<b.Length-1&&b[i]==0)i++;b=b.Skip(i).ToArray();if(b[0]>=0x80)b=new byte[]{0}.Concat(b).ToArray();return new byte[]{2,(byte)b.Length}.Concat(b).ToArray();};
        // With no padding needed, each integer takes 34 bytes, so the sequence is 68 bytes and the
        // whole signature is 70.
        byte[] seq=enc(ieee.Take(32).ToArray()).Concat(enc(ieee.Skip(32).ToArray())).ToArray();return new byte[]{0x30,(byte)seq.Length}.Concat(seq).ToArray();
    }
    internal static readonly JavaScriptSerializer Json=new JavaScriptSerializer();
}
internal sealed class AccountApi {
    internal const string Base="https://vpn.example/vpn/v1/";
    private readonly CngKey key;
    /// <summary>
    /// The key is persisted under a fixed name per user, so every run reuses the same device
    /// identity; it is created non-exportable and only its public part leaves it. Setting the
    /// protocol here affects every request in the process.
    /// </summary>
    internal AccountApi(){ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;key=CngKey.Exists("EngineeringPersonalVpn.Device.v1")?CngKey.Open("EngineeringPersonalVpn.Device.v1"):CngKey.Create(CngAlgorithm.ECDsaP256,"EngineeringPersonalVpn.Device.v1",new CngKeyCreationParameters{KeyUsage=CngKeyUsages.Signing,ExportPolicy=CngExportPolicies.None});}
    internal string PublicKey{get{return Protocol.DevicePem(key);}}
    internal Dictionary<string,object> Proof(Dictionary<string,object> saved,string purpose){
        // The timestamp is Unix milliseconds and the nonce is fresh per call, so two proofs for
        // the same purpose never sign the same text.
        string u=Protocol.Str(saved,"username");long t=(long)(DateTime.UtcNow-new DateTime(1970,1,1)).TotalMilliseconds;string n=Protocol.B64(Protocol.Random(24));byte[] sig;
        // The signed text is purpose, username, timestamp and nonce joined by newlines; the server
        // must rebuild it in this exact order.
        using(var ec=new ECDsaCng(key)){ec.HashAlgorithm=CngAlgorithm.Sha256;sig=ec.SignData(Encoding.UTF8.GetBytes(purpose+"\n"+u+"\n"+t+"\n"+n));}
        return new Dictionary<string,object>{{"username",u},{"refreshToken",Protocol.Str(saved,"refreshToken")},{"timestamp",t},{"nonce",n},{"signature",Protocol.B64(Protocol.DerSignature(sig))}};
    }
    // A bounded request is a liveness bound for callers even if a provider
    // stops honoring its (or our explicit) timeout on an awaited stream call.
    internal async Task<Dictionary<string,object>> Post(string route,Dictionary<string,object> body){
        // Redirects are not followed, so a reply is only accepted from the route that was
        // addressed.
        var req=(HttpWebRequest)WebRequest.Create(Base+route);req.Method="POST";req.ContentType="application/json";req.ReadWriteTimeout=70000;req.AllowAutoRedirect=false;
        using(var timeout=new CancellationTokenSource()){
            // After 70 seconds the request is aborted, which makes a hung await fail; cancelling
            // the token before then skips the abort.
            var stop=Task.Delay(70000,timeout.Token).ContinueWith(
                t=>{if(!t.IsCanceled)req.Abort();},TaskScheduler.Default);
            byte[] json=Encoding.UTF8.GetBytes(Protocol.Json.Serialize(body));req.ContentLength=json.Length;
            using(var stream=await req.GetRequestStreamAsync()) await stream.WriteAsync(json,0,json.Length);
            HttpWebResponse http=null;bool api=false;
            // An HTTP error status arrives as a WebException that carries a response; its body is
            // still read and parsed, and api marks it for rethrowing. With no response at all, the
            // call fails as AUTH_UNREACHABLE.
            try{http=(HttpWebResponse)await req.GetResponseAsync();}catch(WebException x){http=x.Response as HttpWebResponse;api=true;}
            if(http==null)throw new VpnError("AUTH_UNREACHABLE");
            using(http){
                string text;
                using(var reader=new StreamReader(http.GetResponseStream(),Encoding.UTF8)){
                    var value=new StringBuilder();var part=new char[2048];int count;
                    while((count=await reader.ReadAsync(part,0,part.Length))>0){
                        // Bodies are capped at 32768 characters, read in 2048-character chunks; a
                        // longer reply fails before the whole of it is buffered.
                        if(value.Length+count>32*1024)throw new VpnError("API_RESPONSE_INVALID");
                        value.Append(part,0,count);
                    }
                    text=value.ToString();
                }
                timeout.Cancel();
                Dictionary<string,object> parsed=null;
                try{parsed=Protocol.Json.Deserialize<Dictionary<string,object>>(text);}catch{throw new VpnError("API_RESPONSE_INVALID");}
                // Error replies become VpnError using the service's "error" field, or
                // AUTH_UNAVAILABLE when that field is absent or empty.
                if(api)throw new VpnError(Protocol.Str(parsed,"error")==""?"AUTH_UNAVAILABLE":Protocol.Str(parsed,"error"),parsed);
                return parsed;
            }
        }
    }
}
/// <summary>
/// The file is encrypted with DPAPI for the current Windows user, so another account cannot decrypt
/// it.
/// </summary>
internal sealed class SecureAccountStore {
    private readonly string file=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"EngineeringPersonalVPN","account.dpapi");
    /// <summary>
    /// Returns null when nothing was saved; a damaged file or one from another user makes Unprotect
    /// throw.
    /// </summary>
    internal Dictionary<string,object> Load(){if(!File.Exists(file))return null;byte[] p=ProtectedData.Unprotect(File.ReadAllBytes(file),null,DataProtectionScope.CurrentUser);return Protocol.Json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(p));}
    /// <summary>
    /// Writing to a ".pending" file first and then replacing or moving it means a failed write
    /// leaves the previous account file intact.
    /// </summary>
    internal void Save(Dictionary<string,object> value){Directory.CreateDirectory(Path.GetDirectoryName(file));byte[] p=ProtectedData.Protect(Encoding.UTF8.GetBytes(Protocol.Json.Serialize(value)),null,DataProtectionScope.CurrentUser);string temp=file+".pending";File.WriteAllBytes(temp,p);if(File.Exists(file))File.Replace(temp,file,null);else File.Move(temp,file);}
    internal void Clear(){if(File.Exists(file))File.Delete(file);}
}
}
