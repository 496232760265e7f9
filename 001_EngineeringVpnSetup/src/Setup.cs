/*
 * Installs or updates a per-user copy of the VPN client from the folder this setup runs from into
 * a fixed folder under local application data. Main resolves the folders, asks for confirmation
 * unless quiet, and takes a per-user mutex before calling Execute. Execute verifies the package
 * against PackagePins, copies it into a staging folder, writes a journal, swaps staging in as the
 * current folder, keeps the prior install as rollback and repoints the product's shortcuts. Every
 * path it touches is first checked for reparse points, and folders are moved or deleted only under
 * the install root and only after a receipt check. If a step fails before the completion record is
 * written, the shortcuts and folders are put back in reverse order and the error is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Engineering.VpnSetup {
  static class Setup {
    /// <summary>
    /// The length cap also limits file size: CheckInstalled and FindLegacy refuse larger receipts
    /// or manifests before reading them.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 262144 };
    static string Root;
    static string Desktop;
    static string Menu;
    static string Source;
    static bool Quiet;
    /// <summary>
    /// Inject throws an IOException when this equals the phase name passed to it; the empty default
    /// matches none of the phase names used.
    /// </summary>
    static string FailAt = "";
    /// <summary>
    /// These are the exact package members, as paths relative to an install folder with forward
    /// slashes; CheckMembers requires a list that names each one exactly once.
    /// </summary>
    static readonly string[] Names = new[]{"EngineeringPersonalVPN.exe","employee-connection.json","easytier/easytier-cli.exe","easytier/easytier-core.exe","easytier/wintun.dll","easytier/Packet.dll","easytier/WinDivert64.sys"};

    static string Current { get { return Path.Combine(Root, "current"); } }
    static string Rollback { get { return Path.Combine(Root, "rollback"); } }
    /// <summary>
    /// Trimming the trailing separator makes "C:\a\" and "C:\a" compare equal, and lets prefix
    /// checks append exactly one backslash.
    /// </summary>
    static string Full(string p) { return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar); }
    static bool Same(string a, string b) { return string.Equals(Full(a), Full(b), StringComparison.OrdinalIgnoreCase); }
    static void Require(bool v, string error) { if (!v) throw new InvalidOperationException(error); }

    /// <summary>
    /// Walks from the full path up through each parent until GetDirectoryName returns null past the
    /// drive root. Any existing element that is a reparse point, such as a junction or symbolic
    /// link, aborts the run. Elements that do not exist yet are skipped, so paths about to be
    /// created can be checked.
    /// </summary>
    static void NoLinks(string p) {
      for (var x = Full(p); !string.IsNullOrEmpty(x); x = Path.GetDirectoryName(x))
        if(File.Exists(x)||Directory.Exists(x)) Require((File.GetAttributes(x)&FileAttributes.ReparsePoint)==0,"REPARSE_REFUSED: "+x);
    }
    /// <summary>
    /// The appended backslash means only strict descendants pass: the root itself and a sibling
    /// such as "EngineeringPersonalVPN2" are both refused.
    /// </summary>
    static void Child(string p) { Require(Full(p).StartsWith(Full(Root)+"\\",StringComparison.OrdinalIgnoreCase),"OUTSIDE_INSTALL_ROOT"); NoLinks(p); }
    /// <summary>
    /// Produces lowercase hex without dashes, the same form as HashFile, so in-memory bytes and
    /// file contents can be compared as strings.
    /// </summary>
    static string Hash(byte[] b) { using(var h=SHA256.Create()) return BitConverter.ToString(h.ComputeHash(b)).Replace("-","").ToLowerInvariant(); }
    static string HashFile(string p) { using(var h=SHA256.Create()) using(var s=File.Open(p,FileMode.Open,FileAccess.Read,FileShare.Read)) return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant(); }
    /// <summary>
    /// CreateNew fails if the file already exists, so this never overwrites, and Flush(true) pushes
    /// the data to disk before returning.
    /// </summary>
    static void Durable(string p,byte[] b) { NoLinks(p); using(var s=new FileStream(p,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { s.Write(b,0,b.Length); s.Flush(true); } }
    static void Write(string p,object o) { Durable(p,new UTF8Encoding(false).GetBytes(Json.Serialize(o))); }

    /// <summary>
    /// Seven entries, each a distinct allowed path with a positive size and 64 lowercase hex
    /// digits, together cover every name exactly once. Each file is then matched by length and
    /// SHA-256. With installed set, the folder may hold no other file except the two receipt names.
    /// </summary>
    static Member[] CheckMembers(string dir, Member[] members, bool installed) {
      Require(members!=null && members.Length==Names.Length,"MEMBER_COUNT");
      var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach(var r in members) {
        Require(r!=null&&Names.Contains(r.path,StringComparer.OrdinalIgnoreCase)&&seen.Add(r.path)&&r.bytes>0&&Regex.IsMatch(r.sha256??"","^[a-f0-9]{64}$"),"MEMBER_SCOPE");
        var p=Path.Combine(dir,r.path); NoLinks(p); Require(File.Exists(p)&&new FileInfo(p).Length==r.bytes&&HashFile(p)==r.sha256,"FILE_CHANGED: "+r.path);
      }
      if(installed) {
        var allowed=new HashSet<string>(Names.Select(n=>n.Replace('/','\\')),StringComparer.OrdinalIgnoreCase); allowed.Add("installed.json"); allowed.Add("manifest.json");
        // Substring strips the folder prefix and its separator, so
        // "...\current\easytier\wintun.dll" becomes "easytier\wintun.dll" and is matched against
        // the backslash form of Names.
        foreach(var x in Directory.GetFileSystemEntries(dir,"*",SearchOption.AllDirectories)) { NoLinks(x); if(File.Exists(x)) Require(allowed.Contains(x.Substring(Full(dir).Length+1)),"EXTERNAL_INSTALLED_FILE: "+x); }
      }
      return members;
    }

    /// <summary>
    /// A folder counts as an owned install only if it lies under the root, has a receipt below the
    /// size cap naming the product and a valid version, and holds exactly the listed files.
    /// </summary>
    static Installed CheckInstalled(string dir) {
      Child(dir); var p=Path.Combine(dir,"installed.json"); Require(File.Exists(p)&&new FileInfo(p).Length<Json.MaxJsonLength,"UNMANAGED_DIRECTORY: "+dir);
      var r=Json.Deserialize<Installed>(File.ReadAllText(p,Encoding.UTF8)); Require(r.product=="EngineeringPersonalVPN"&&ValidVersion(r.version),"INSTALL_RECEIPT");
      CheckMembers(dir,r.files,true); return r;
    }
    static bool ValidVersion(string s) { Version v; return Version.TryParse(s,out v)&&v.Revision<0&&v.Major>=0; }
    static bool RunningInside(string dir) {
      // Any exception while reading a process's main module aborts the install, rather than
      // counting that process as not running.
      foreach(var n in new[]{"EngineeringPersonalVPN","easytier-core","easytier-cli"}) foreach(var p in Process.GetProcessesByName(n)) using(p) { try{ var f=p.MainModule.FileName; if(Full(f).StartsWith(Full(dir)+"\\",StringComparison.OrdinalIgnoreCase)) return true; }catch{throw new InvalidOperationException("PROCESS_STATE_UNAVAILABLE");} }
      return false;
    }
    /// <summary>
    /// A recursive delete happens only after the folder passes the receipt check and no product
    /// process runs from it.
    /// </summary>
    static void RemoveOwned(string dir) { Child(dir); CheckInstalled(dir); Require(!RunningInside(dir),"OLD_VERSION_RUNNING"); Directory.Delete(dir,true); }
    static void Inject(string phase) { if(FailAt==phase) throw new IOException("ISOLATED_FAILURE: "+phase); }

    static dynamic Shell() { return Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")); }
    /// <summary>
    /// A shortcut counts as the product's when its target lies anywhere under the install root and
    /// is named like the product executable, whatever version folder it is in.
    /// </summary>
    static bool ProductTarget(string target) { if(string.IsNullOrEmpty(target)) return false; return Full(target).StartsWith(Full(Root)+"\\",StringComparison.OrdinalIgnoreCase)&&string.Equals(Path.GetFileName(target),"EngineeringPersonalVPN.exe",StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Candidates are the two fixed shortcut paths plus any desktop shortcut already aimed at the
    /// product with no arguments; the case-insensitive set keeps a fixed path found again by the
    /// scan from being planned twice. An existing candidate aimed anywhere else aborts the run.
    /// Every plan points at the current folder and keeps the prior bytes and target.
    /// </summary>
    static List<LinkPlan> PlanLinks() {
      var candidates=new HashSet<string>(StringComparer.OrdinalIgnoreCase){Path.Combine(Desktop,"工程协同·个人 VPN.lnk"),Path.Combine(Menu,"工程协同","工程协同·个人 VPN.lnk")};
      if(Directory.Exists(Desktop)) foreach(var p in Directory.GetFiles(Desktop,"*.lnk")) { NoLinks(p); var s=Shell().CreateShortcut(p); if(ProductTarget((string)s.TargetPath)&&string.IsNullOrEmpty((string)s.Arguments)) candidates.Add(p); }
      var plans=new List<LinkPlan>();
      foreach(var p in candidates) {
        NoLinks(p); byte[] before=null; if(File.Exists(p)) {
          var old=Shell().CreateShortcut(p); Require(ProductTarget((string)old.TargetPath)&&string.IsNullOrEmpty((string)old.Arguments),"FOREIGN_SHORTCUT_REFUSED: "+p); before=File.ReadAllBytes(p);
        }
        var existing=before==null?null:Shell().CreateShortcut(p);
        plans.Add(new LinkPlan{path=p,target=Path.Combine(Current,"EngineeringPersonalVPN.exe"),working=Current,icon=Path.Combine(Current,"EngineeringPersonalVPN.exe")+",0",before=before,beforeTarget=before==null?null:(string)existing.TargetPath});
      }
      return plans;
    }
    static void SetLink(LinkPlan l) {
      Directory.CreateDirectory(Path.GetDirectoryName(l.path));
      // Stops if the shortcut changed since planning: an existing one must still hash to the saved
      // bytes, and an absent one must still be absent.
      if(l.before!=null) Require(File.Exists(l.path)&&HashFile(l.path)==Hash(l.before),"SHORTCUT_CHANGED_DURING_INSTALL"); else Require(!File.Exists(l.path),"FOREIGN_SHORTCUT_APPEARED");
      // The temporary shortcut sits in the target's folder, so Replace or Move stays on one
      // volume.
      var temp=Path.Combine(Path.GetDirectoryName(l.path), ".engineering-vpn-"+Guid.NewGuid().ToString("N")+".lnk");
      dynamic s=Shell().CreateShortcut(temp); s.TargetPath=l.target; s.Arguments=""; s.WorkingDirectory=l.working; s.IconLocation=l.icon; s.Save();
      // A non-null afterHash marks a shortcut this run wrote, and only those are restored on
      // failure, so it is set once the shortcut is in place. A failed Replace or Move drops the
      // temp file.
      var afterHash=HashFile(temp);
      try { if(File.Exists(l.path)) File.Replace(temp,l.path,null); else File.Move(temp,l.path); } catch { File.Delete(temp); throw; }
      l.afterHash=afterHash;
      // Because afterHash is already set, a failed read-back still lets RestoreLinks undo this
      // shortcut.
      dynamic r=Shell().CreateShortcut(l.path); Require(Same((string)r.TargetPath,l.target)&&string.IsNullOrEmpty((string)r.Arguments)&&Same((string)r.WorkingDirectory,l.working),"SHORTCUT_READBACK");
    }
    /// <summary>
    /// Only shortcuts this run wrote are touched, and one that no longer hashes to what was written
    /// stops the restore instead of being overwritten. New ones are deleted; replaced ones get
    /// their saved bytes back through a temporary file and Replace.
    /// </summary>
    static void RestoreLinks(List<LinkPlan> links) {
      foreach(var l in links.Where(l=>l.afterHash!=null)) {
        Require(File.Exists(l.path)&&HashFile(l.path)==l.afterHash,"EXTERNAL_SHORTCUT_CHANGE_REFUSE_ROLLBACK");
        if(l.before==null) File.Delete(l.path); else { var temp=l.path+"."+Guid.NewGuid().ToString("N"); Durable(temp,l.before); File.Replace(temp,l.path,null); }
      }
    }
    /// <summary>
    /// Used when there is no current folder. All existing planned shortcuts must point into one
    /// version-named folder directly under the root, such as root\1.0.17, or null is returned and
    /// nothing is migrated. Its manifest must list exactly the package members, its version must
    /// equal the folder name and not exceed the new one, and every member except the executable
    /// must carry the new package's hash.
    /// </summary>
    static string FindLegacy(List<LinkPlan> links) {
      var roots=links.Where(l=>l.beforeTarget!=null).Select(l=>Full(Path.GetDirectoryName(l.beforeTarget))).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
      if(roots.Length!=1) return null; var p=roots[0];
      if(!Directory.Exists(p)||!Same(Path.GetDirectoryName(p),Root)||!ValidVersion(Path.GetFileName(p))) return null; Child(p);
      var mp=Path.Combine(p,"manifest.json"); if(!File.Exists(mp)||new FileInfo(mp).Length>Json.MaxJsonLength) return null;
      var manifest=Json.DeserializeObject(File.ReadAllText(mp,Encoding.UTF8)) as Dictionary<string,object>; if(manifest==null||!manifest.ContainsKey("files")||!manifest.ContainsKey("version")) return null;
      var files=manifest["files"] as Dictionary<string,object>; if(files==null) return null;
      var members=new List<Member>(); foreach(var kv in files) { var row=kv.Value as Dictionary<string,object>; if(row==null) return null; members.Add(new Member{path=kv.Key,bytes=Convert.ToInt64(row["bytes"]),sha256=(string)row["sha256"]}); }
      CheckMembers(p,members.ToArray(),true); var version=(string)manifest["version"]; var info=FileVersionInfo.GetVersionInfo(Path.Combine(p,"EngineeringPersonalVPN.exe"));
      Require(version==Path.GetFileName(p)&&ValidVersion(version)&&new Version(version)<=new Version(PackagePins.Version)&&info.ProductName=="EngineeringPersonalVPN","LEGACY_PRODUCT_IDENTITY");
      foreach(var row in members.Where(r=>r.path!="EngineeringPersonalVPN.exe")) Require(PackagePins.Files.Any(n=>n.path.Equals(row.path,StringComparison.OrdinalIgnoreCase)&&n.sha256==row.sha256),"LEGACY_DEPENDENCY_CHANGED");
      return p;
    }
    static void Execute() {
      // Refuses to run from inside the current install, and checks the source files against the
      // pins before anything is changed.
      NoLinks(Source); NoLinks(Root); Require(!Same(Source,Current),"ALREADY_INSTALLED_LOCATION"); CheckMembers(Source,PackagePins.Files,false);
      Require(!RunningInside(Root),"请先从托盘正常退出个人 VPN，再重新运行安装或更新。不会强行断网或结束程序。");
      // A leftover install-*.json journal means an earlier run stopped between preparing and
      // finishing, so this run stops rather than overwrite its state.
      if(Directory.Exists(Root)) Require(Directory.GetFiles(Root,"install-*.json").Length==0,"上次更新曾中断，请保留安装目录并核对恢复，未继续覆盖。");
      // Equal versions pass, so reinstalling the same version is allowed.
      if(Directory.Exists(Current)) { var old=CheckInstalled(Current); Require(new Version(old.version)<=new Version(PackagePins.Version),"VERSION_DOWNGRADE_REFUSED"); }
      if(Directory.Exists(Rollback)) CheckInstalled(Rollback);
      var links=PlanLinks(); var legacy=Directory.Exists(Current)?Current:FindLegacy(links);
      Directory.CreateDirectory(Root);
      // One GUID names staging, retired, previous and the journal, so the leftovers of one run are
      // identifiable and never collide with another run's.
      var txn=Guid.NewGuid().ToString("N"); var staging=Path.Combine(Root,"staging-"+txn); var retired=Path.Combine(Root,"retired-"+txn); var previous=Path.Combine(Root,"previous-"+txn); var journal=Path.Combine(Root,"install-"+txn+".json"); Child(staging);
      // These flags record which moves happened, so the catch block undoes only those; once
      // completed is set, nothing is rolled back.
      bool swapped=false, moved=false, retiredMoved=false, completed=false;
      Directory.CreateDirectory(staging); Directory.CreateDirectory(Path.Combine(staging,"easytier"));
      try {
        foreach(var r in PackagePins.Files) {
          var srcPath=Path.Combine(Source,r.path); var outPath=Path.Combine(staging,r.path);
          // Files are copied without rehashing here; CheckInstalled on the staged folder then
          // re-verifies every file against the pins.
          using(var src=File.Open(srcPath,FileMode.Open,FileAccess.Read,FileShare.Read)) using(var dst=new FileStream(outPath,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { src.CopyTo(dst); dst.Flush(true); }
        }
        Write(Path.Combine(staging,"installed.json"),new Installed{version=PackagePins.Version,files=PackagePins.Files}); CheckInstalled(staging);
        // The journal is written before any existing folder or shortcut changes, and records the
        // planned folders and links.
        Write(journal,new{phase="prepared",id=txn,stage=staging,current=Current,previous=previous,oldLocation=legacy,retired=retired,version=PackagePins.Version,links=links});
        Inject("staged");
        if(legacy!=null) {
          // A legacy folder found by FindLegacy has a manifest but no receipt, so one is built
          // from the manifest, letting CheckInstalled and a later rollback treat it like any
          // install.
          if(!Same(legacy,Current)&&!File.Exists(Path.Combine(legacy,"installed.json"))) {
            var old=Json.DeserializeObject(File.ReadAllText(Path.Combine(legacy,"manifest.json"),Encoding.UTF8)) as Dictionary<string,object>;
            var files=(Dictionary<string,object>)old["files"]; var rows=files.Select(e=>{var v=(Dictionary<string,object>)e.Value; return new Member{path=e.Key,bytes=Convert.ToInt64(v["bytes"]),sha256=(string)v["sha256"]};}).ToArray();
            Write(Path.Combine(legacy,"installed.json"),new Installed{version=(string)old["version"],files=rows});
          }
          // Moving the old install to previous frees the current name for the staged folder.
          CheckInstalled(legacy); Directory.Move(legacy,previous); moved=true;
        }
        Inject("oldMoved"); Directory.Move(staging,Current); swapped=true; CheckInstalled(Current); Inject("published");
        foreach(var l in links) SetLink(l); Inject("links");
        // The old rollback moves aside first so previous can take the rollback name, and only
        // after the new folder and shortcuts are in place.
        if(Directory.Exists(Rollback)) { Directory.Move(Rollback,retired); retiredMoved=true; }
        if(moved) Directory.Move(previous,Rollback);
        // The completion record goes down before completed is set; rollback is null when there was
        // no earlier install.
        Write(Path.Combine(Root,"completed-"+txn+".json"),new{version=PackagePins.Version,current=Current,desktop=links.Select(l=>new{l.path,l.target,sha256=l.afterHash}).ToArray(),atUtc=DateTime.UtcNow.ToString("o"),accountDataChanged=false,networkOrServiceChanged=false,rollback=Directory.Exists(Rollback)?Rollback:null});
        completed=true;
        // The install from two updates back is deleted only after completion; the journal is
        // deleted last, so its presence marks an unfinished run.
        if(retiredMoved) RemoveOwned(retired);
        File.Delete(journal);
        Console.WriteLine(Json.Serialize(new{installed=true,version=PackagePins.Version,current=Current,links=links.Count,accountDataChanged=false,networkOrServiceChanged=false}));
      } catch {
        if(!completed) {
          RestoreLinks(links);
          // Re-verifying before the move ensures only the staged file set is moved back to
          // staging.
          if(swapped) { CheckInstalled(Current); Directory.Move(Current,staging); }
          if(moved) {
            // If the failure came after previous was renamed to rollback, the old install is taken
            // back from rollback instead.
            if(Directory.Exists(previous)) Directory.Move(previous,legacy);
            else if(Directory.Exists(Rollback)) Directory.Move(Rollback,legacy);
          }
          // The retired install goes back to rollback only when that name is free again.
          if(retiredMoved&&Directory.Exists(retired)&&!Directory.Exists(Rollback)) Directory.Move(retired,Rollback);
          // Staging without its receipt failed during the copy, so only this run's files are in it.
          if(Directory.Exists(staging)) { if(File.Exists(Path.Combine(staging,"installed.json"))) RemoveOwned(staging); else { Child(staging); Directory.Delete(staging,true); } } if(File.Exists(journal)) File.Delete(journal);
        }
        // Rethrowing lets Main report the error and return 1.
        throw;
      }
    }
    /// <summary>
    /// STAThread is needed for the message boxes and the shell COM object. "--check" verifies the
    /// package and root without installing and implies quiet. Exit codes: 0 for success or a passed
    /// check, 2 when the user cancels, 1 on any error.
    /// </summary>
    [STAThread] static int Main(string[] args) {
      var check=args.Contains("--check"); Quiet=args.Contains("--quiet")||check; Source=AppDomain.CurrentDomain.BaseDirectory;
      Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","EngineeringPersonalVPN");
      Desktop=Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); Menu=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"Microsoft","Windows","Start Menu","Programs");
      try {
        if(check) { CheckMembers(Source,PackagePins.Files,false); NoLinks(Root); Console.WriteLine("PACKAGE_CHECK_PASSED"); return 0; }
        if(!Quiet && MessageBox.Show("将更新到固定安装位置，并沿用桌面“工程协同·个人 VPN”入口。账号和连接设置不变。请先正常退出旧个人 VPN。","工程协同 · 安装或更新 1.0.18",MessageBoxButtons.OKCancel,MessageBoxIcon.Information)!=DialogResult.OK) return 2;
        // The name embeds the user's SID in the Local namespace, and WaitOne(0) does not wait: a
        // second setup for the same user fails at once instead of queueing.
        var mutexName="Local\\EngineeringPersonalVPNSetup-"+WindowsIdentity.GetCurrent().User.Value; using(var mutex=new Mutex(false,mutexName)) { Require(mutex.WaitOne(0),"INSTALL_ALREADY_RUNNING"); try{Execute();}finally{mutex.ReleaseMutex();} }
        if(!Quiet) MessageBox.Show("更新完成。请使用原来的桌面快捷方式打开新版。","工程协同 · 个人 VPN",MessageBoxButtons.OK,MessageBoxIcon.Information);
        return 0;
      } catch(Exception e) { Console.Error.WriteLine(e.Message); if(!Quiet) MessageBox.Show("未完成更新："+e.Message+"\n原账号和网络设置未清除。","工程协同 · 个人 VPN",MessageBoxButtons.OK,MessageBoxIcon.Warning); return 1; }
    }
  }
}
