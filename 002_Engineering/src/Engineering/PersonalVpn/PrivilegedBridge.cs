using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
namespace Engineering.PersonalVpn { internal static class PrivilegedBridge {
 /// <summary>
 /// The correlation id in "N" form is 32 lowercase hex digits, which is the file name Execute
 /// requires. The request file's owner is set to the caller's SID so the elevated side can match it
 /// against ownerSid. A result that is missing, over 8192 bytes or not valid JSON counts as a
 /// missing result. Both files are deleted on every path before any failure is rethrown.
 /// </summary>
 internal static async Task Run(string operation,Dictionary<string,object> grant=null) { var correlation=Guid.NewGuid().ToString("N"); WindowsServiceObservation.Record("before-first-check",operation,correlation); RuntimePolicy.Verify(AppDomain.CurrentDomain.BaseDirectory); string owner=WindowsIdentity.GetCurrent().User.Value; string directory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"EngineeringPersonalVPN","requests"); RuntimePolicy.ProtectDirectory(directory,owner); string file=Path.Combine(directory,correlation+".json"); string resultPath=file+".result"; Dictionary<string,object> envelope=new Dictionary<string,object>{{"operation",operation},{"ownerSid",owner}}; if (grant!=null) { object connection; grant.TryGetValue("connection",out connection); envelope["grant"]=new Dictionary<string,object>{{"credential",Protocol.Str(grant,"credential")},{"credentialExpiresAt",grant["credentialExpiresAt"]},{"connection",connection},{"username",Protocol.Str(grant,"username")}}; } File.WriteAllText(file,Protocol.Json.Serialize(envelope),new UTF8Encoding(false)); FileSecurity access=File.GetAccessControl(file); access.SetOwner(new SecurityIdentifier(owner)); File.SetAccessControl(file,access); Exception ownerFailure=null; try { WindowsServiceObservation.Record("before-owner-uac",operation,correlation); int exitCode=await Task.Run(()=>Launch(file)); if (!File.Exists(resultPath) || new FileInfo(resultPath).Length>8192)throw WindowsPermissionFacts.MissingResult(); Dictionary<string,object> result; try{result=Protocol.Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(resultPath));}catch{throw WindowsPermissionFacts.MissingResult();} WindowsPermissionFacts.CompleteResult(exitCode,result); WindowsServiceObservation.Record("owner-result-confirmed",operation,correlation); } catch(Exception exception) { WindowsServiceObservation.Record("owner-request-failed",operation,correlation,exception); ownerFailure=exception; } finally{ if(File.Exists(file))File.Delete(file); if(File.Exists(resultPath))File.Delete(resultPath); } if(ownerFailure!=null) throw ownerFailure; }
 /// <summary>
 /// Validation runs in this order: elevated, a rooted 32-hex .json name, no reparse point, inside
 /// requests under EngineeringPersonalVPN, at most 16384 bytes, and ownerSid equal to the file's
 /// real owner and in S-1-5-21 form. ownerRequest turns true only after that owner check. Anything
 /// that fails earlier exits 1 with no result file, which the caller reports as a missing result.
 /// Error codes not matching ^[A-Z_]+$ become NETWORK_OPERATION_FAILED. Exit 0 means success and a
 /// written result. The result file is created new, never written through a file or link already
 /// at its name.
 /// </summary>
 internal static int Execute(string file) { string resultPath=file+".result"; string failure=null; bool ownerRequest=false; WindowsPermissionFact windowsPermissionFact=null; try { if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) throw new VpnError("WINDOWS_PERMISSION_REQUIRED"); if (!Path.IsPathRooted(file) || !Regex.IsMatch(Path.GetFileName(file),"^[a-f0-9]{32}\\.json$")) throw new VpnError("REQUEST_PATH_INVALID"); RuntimePolicy.NoReparse(file); if (!string.Equals(Path.GetFileName(Path.GetDirectoryName(file)),"requests",StringComparison.OrdinalIgnoreCase) || !string.Equals(Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(file))),"EngineeringPersonalVPN",StringComparison.OrdinalIgnoreCase)) throw new VpnError("REQUEST_PATH_INVALID"); FileInfo info=new FileInfo(file); if (!info.Exists || info.Length>16384) throw new VpnError("REQUEST_INVALID"); Dictionary<string,object> envelope=Protocol.Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(file)); string sid=Protocol.Str(envelope,"ownerSid"); string actualOwnerSid=File.GetAccessControl(file).GetOwner(typeof(SecurityIdentifier)).Value; if (sid!=actualOwnerSid || !Regex.IsMatch(sid,"^S-1-5-21-[0-9-]+$")) throw new VpnError("REQUEST_OWNER_INVALID"); ownerRequest=true; var tunnel=new PrivilegedTunnel(sid); var operation=Protocol.Str(envelope,"operation"); if (operation=="connect") { object grant; if(!envelope.TryGetValue("grant",out grant) || !(grant is Dictionary<string,object>))throw new VpnError("REQUEST_INVALID"); PrivilegedConnectTransaction.Execute(()=>tunnel.Connect((Dictionary<string,object>)grant),()=>TunnelHealthWait.Await(()=>tunnel.Healthy(),()=>tunnel.PeerSessionPresent(),null,null,15000,60000,600,default(CancellationToken),null),()=>tunnel.Stop()).GetAwaiter().GetResult(); } else if (operation=="stop") tunnel.Stop().GetAwaiter().GetResult(); else throw new VpnError("REQUEST_INVALID"); } catch(Exception exception) { failure=exception is VpnError ? ((VpnError)exception).Code : "NETWORK_OPERATION_FAILED"; windowsPermissionFact=WindowsPermissionFacts.ExecutionFailure(exception); } if(!ownerRequest)return 1; if(!string.IsNullOrEmpty(failure)&&!Regex.IsMatch(failure,"^[A-Z_]+$")) failure="NETWORK_OPERATION_FAILED"; Dictionary<string,object> result=failure==null?new Dictionary<string,object>{{"ok",true}}:new Dictionary<string,object>{{"ok",false},{"error",failure}}; if (failure != null && windowsPermissionFact != null) result["permission"]=windowsPermissionFact.Payload(); try { RuntimePolicy.NoReparse(resultPath); using (FileStream stream=new FileStream(resultPath,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { byte[] bytes=new UTF8Encoding(false).GetBytes(Protocol.Json.Serialize(result)); stream.Write(bytes,0,bytes.Length); } } catch { return 1; } return failure==null?0:1; }
 /// <summary>
 /// The runas verb with shell execute starts this same executable elevated. The request path is
 /// quoted so spaces survive argument parsing. The call blocks until the helper exits.
 /// </summary>
 static int Launch(string file) { ProcessStartInfo start=new ProcessStartInfo{FileName=Assembly.GetExecutingAssembly().Location,Arguments="--privileged-network \""+file+"\"",UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden}; using (Process process=WindowsPermissionFacts.OwnerPrompt(()=>Process.Start(start))) { WindowsPermissionFacts.WaitForHelper(()=>process.WaitForExit()); return process.ExitCode; } }
}}
