/*
 * Checks and installs the EasyTier runtime files listed in Hashes, each of which must match its
 * SHA-256. Verify checks the easytier folder of a source tree. InstallProtected copies verified
 * files into a machine-wide folder after locking its ACL, and VerifyProtected rechecks that
 * folder. Every path and its ancestors are checked for reparse points before use.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
namespace Engineering.PersonalVpn {
 static class RuntimePolicy {
  internal const string NetworkName="engineering-trial-2d9ba8cc7eae";
  internal const string AuthorityPublicKey="ZpjdckOxChuLFzIou6LGOj65r2FykTsrcbF0Lfmjt3g=";
  /// <summary>
  /// Maps each file name to its lowercase hex SHA-256. These keys are the only files the verify and
  /// install methods handle.
  /// </summary>
  static internal readonly Dictionary<string,string> Hashes=new Dictionary<string,string>{{"easytier-cli.exe","d8783e851e944b44a9b71b39fd02f227ec0a2a82b3165c55ead5dd32dcde53a1"},{"easytier-core.exe","da7eb2d24b5416f3d3407636949e964a0750e3f9dc53a828cb6799a57ead445d"},{"wintun.dll","e5da8447dc2c320edc0fc52fa01885c103de8c118481f683643cacc3220dafce"},{"Packet.dll","c7c03a87eac7243ccbe331554624b18803010b740e311fc8cfddb573096eacac"},{"WinDivert64.sys","8da085332782708d8767bcace5327a6ec7283c17cfb85e40b03cd2323a90ddc2"}};
  static internal void NoReparse(string path){
   // Includes the path itself in the walk. Parts that do not exist are skipped instead of
   // throwing, so this also works on a destination that has not been created yet.
   for(string current=Path.GetFullPath(path);!String.IsNullOrEmpty(current);current=Path.GetDirectoryName(current))
    if((File.Exists(current)||Directory.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new VpnError("PATH_REPARSE_REJECTED",null);
  }
  static internal void Verify(string root) {
   NoReparse(root);
   foreach(var item in Hashes){
    string f=Path.Combine(root,"easytier",item.Key);
    NoReparse(f);
    if(!File.Exists(f))throw new VpnError("RUNTIME_MISSING",null);
    // The whole file is read into memory and its hash compared as lowercase hex.
    using(var h=SHA256.Create())if(BitConverter.ToString(h.ComputeHash(File.ReadAllBytes(f))).Replace("-","").ToLowerInvariant()!=item.Value)throw new VpnError("RUNTIME_MISMATCH",null);
   }
  }
  /// <summary>
  /// Recomputed on every access. The files sit directly in this folder, not in an easytier
  /// subfolder as in a source tree.
  /// </summary>
  static internal string ProtectedRuntime{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"EngineeringPersonalVPN","runtime");}}
  static internal void VerifyProtected(){
   NoReparse(ProtectedRuntime);
   foreach(var item in Hashes){
    string f=Path.Combine(ProtectedRuntime,item.Key);NoReparse(f);
    if(!File.Exists(f))throw new VpnError("RUNTIME_MISSING",null);
    using(var h=SHA256.Create())if(BitConverter.ToString(h.ComputeHash(File.ReadAllBytes(f))).Replace("-","").ToLowerInvariant()!=item.Value)throw new VpnError("RUNTIME_MISMATCH",null);
   }
  }
  /// <summary>
  /// The steps run in order: verify the source, lock the target folder to SYSTEM and
  /// Administrators, copy and recheck each file, grant ownerSid read and execute, and verify the
  /// installed set.
  /// </summary>
  static internal void InstallProtected(string source,string ownerSid){
   Verify(source);
   NoReparse(ProtectedRuntime);
   ProtectDirectory(ProtectedRuntime,"S-1-5-18");
   foreach(var item in Hashes){
    // Each file is copied to a uniquely named .pending file first, so the destination never holds
    // a partial copy. The copy is hashed again because the source may have changed after Verify.
    string destination=Path.Combine(ProtectedRuntime,item.Key);string pending=destination+"."+Guid.NewGuid().ToString("N")+".pending";
    NoReparse(destination);File.Copy(Path.Combine(source,"easytier",item.Key),pending,false);
    try{
     using(var h=SHA256.Create()){if(BitConverter.ToString(h.ComputeHash(File.ReadAllBytes(pending))).Replace("-","").ToLowerInvariant()!=item.Value)throw new VpnError("RUNTIME_MISMATCH",null);}
     // File.Replace swaps the pending file into an existing destination, and Move is used when
     // there is none. The finally removes the pending file after a hash mismatch or a failed move.
     if(File.Exists(destination))File.Replace(pending,destination,null);else File.Move(pending,destination);
    } finally {if(File.Exists(pending))File.Delete(pending);}
   }
   var acl=Directory.GetAccessControl(ProtectedRuntime);
   // Adds an inherited allow rule for ownerSid to the rules ProtectDirectory set, granting read
   // and execute but no write access.
   acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(ownerSid),FileSystemRights.ReadAndExecute,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
   // VerifyProtected runs last and rechecks every installed file after the ACL change.
   Directory.SetAccessControl(ProtectedRuntime,acl);VerifyProtected();
  }
  /// <summary>
  /// Replaces the directory's ACL with full-control rules for sid, SYSTEM and Administrators.
  /// Distinct drops the duplicate when sid is one of those, as with S-1-5-18 here.
  /// </summary>
  static internal void ProtectDirectory(string dir,string sid){
   Directory.CreateDirectory(dir);
   var acl=new DirectorySecurity();
   // Blocks inherited rules without keeping copies of them, so only the rules added below apply.
   acl.SetAccessRuleProtection(true,false);
   foreach(var owner in new[]{sid,"S-1-5-18","S-1-5-32-544"}.Distinct())
    acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(owner),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
   Directory.SetAccessControl(dir,acl);
  }
 }
}
