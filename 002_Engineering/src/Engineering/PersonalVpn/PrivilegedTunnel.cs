/*
 * Installs, starts, stops and health-checks a Windows service that runs easytier-core from the
 * protected runtime folder, configured by a TOML file in a locked-down folder under
 * CommonApplicationData. Connect checks a grant, writes the config, records the owner SID on first
 * install, stores the credential for the service and starts it. Stop and Connect both call
 * VerifyService, which refuses a service whose image path differs or whose owner.json names
 * another SID. PeerSessionPresent asks the CLI over the local RPC port 15891 for peers and routes,
 * and trusts the answer only while the service PID that owns that port stays the same.
 */
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;

namespace Engineering.PersonalVpn {
 internal sealed class PrivilegedTunnel {
  /// <summary>
  /// Service is both the service name and the folder name that holds network.toml and owner.json;
  /// root is the CLI working directory and is handed to InstallProtected and
  /// PinnedBusinessEndpoint.Read.
  /// </summary>
  internal const string Service="EngineeringPersonalVPN"; private readonly string root=AppDomain.CurrentDomain.BaseDirectory, ownerSid;
  internal PrivilegedTunnel(string sid){ownerSid=sid;}
  private string Cli{get{return System.IO.Path.Combine(RuntimePolicy.ProtectedRuntime,"easytier-cli.exe");}}
  private string Core{get{return System.IO.Path.Combine(RuntimePolicy.ProtectedRuntime,"easytier-core.exe");}}
  /// <summary>
  /// Reads the whole file and returns its SHA-256 as lowercase hex with BitConverter's dashes
  /// removed, so bytes AB-CD become "abcd".
  /// </summary>
  private static string Hash(string p){using(var s=System.Security.Cryptography.SHA256.Create())return BitConverter.ToString(s.ComputeHash(System.IO.File.ReadAllBytes(p))).Replace("-","").ToLowerInvariant();}
  private void VerifyRuntime(){RuntimePolicy.VerifyProtected();}

  /// <summary>
  /// WMI Get throws if the service is absent; the stored PathName must equal, ignoring case, the
  /// image path built for Core and network.toml, and owner.json must hold this instance's SID.
  /// </summary>
  private void VerifyService(){using(var c=new System.Management.ManagementObject("Win32_Service.Name='"+Service+"'")){c.Get();var path=Convert.ToString(c["PathName"]);if(!String.Equals(path,NativeServiceInstaller.ImagePath(Core,System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),Service,"network.toml")),StringComparison.OrdinalIgnoreCase))throw new VpnError("SERVICE_OWNER_UNCONFIRMED",null);}var owner=System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),Service,"owner.json");RuntimePolicy.NoReparse(owner);if(!System.IO.File.Exists(owner)||Protocol.Str(Protocol.Json.Deserialize<System.Collections.Generic.Dictionary<string,object>>(System.IO.File.ReadAllText(owner)),"ownerSid")!=ownerSid)throw new VpnError("SERVICE_OTHER_USER",null);} 
  /// <summary>
  /// Output is capped by ReadOnlyCliQuery's time and character budgets; its ReadOnlyQueryException
  /// is turned into VpnError by PeerSessionPresent.
  /// </summary>
  private async Task<string> Command(string args){var psi=new ProcessStartInfo{FileName=Cli,Arguments=args,UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=root};return await ReadOnlyCliQuery.Run(psi,ReadOnlyCliQuery.BudgetMilliseconds,ReadOnlyCliQuery.MaximumCharacters);}
  /// <summary>
  /// Does nothing when the service is not installed, and checks ownership before stopping. The
  /// stored credential is cleared even if the service was already stopped, and WaitForStatus throws
  /// if 20 seconds pass.
  /// </summary>
  internal async Task Stop(){await Task.Run(delegate{var found=false;foreach(var s in ServiceController.GetServices())if(s.ServiceName==Service)found=true;if(!found)return;VerifyService();using(var s=new ServiceController(Service)){s.Refresh();if(s.Status!=ServiceControllerStatus.Stopped){s.Stop();s.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(20));}ServiceCredentialEnvironment.Clear();}}); }

  internal async Task Connect(System.Collections.Generic.Dictionary<string,object> grant){
   // An already healthy tunnel is kept as is. Otherwise Stop runs first, so the config can be
   // rewritten and the existing-service branch below finds the service stopped.
   if(await Healthy())return; await Stop();RuntimePolicy.InstallProtected(root,ownerSid); VerifyRuntime();
   // credentialExpiresAt is Unix milliseconds compared with now, so a value of 1000 (one second
   // after the epoch) fails as SESSION_EXPIRED.
   object expiry,connO; if(!grant.TryGetValue("credentialExpiresAt",out expiry)||Convert.ToDouble(expiry)<=DateTime.UtcNow.Subtract(new DateTime(1970,1,1)).TotalMilliseconds)throw new VpnError("SESSION_EXPIRED",null); if(!grant.TryGetValue("connection",out connO)||!(connO is System.Collections.Generic.Dictionary<string,object>))throw new VpnError("CONNECTION_INVALID",null);var conn=(System.Collections.Generic.Dictionary<string,object>)connO;var net=Protocol.Str(conn,"networkName");var cred=Protocol.Str(grant,"credential");
   // The network name must equal RuntimePolicy.NetworkName, the credential must be base64 for
   // exactly 32 bytes, and between 1 and 8 peers are accepted.
   if(net!=RuntimePolicy.NetworkName)throw new VpnError("CONNECTION_INVALID",null);byte[] key;try{key=Convert.FromBase64String(cred);}catch{throw new VpnError("CREDENTIAL_INVALID",null);}if(key.Length!=32||net.Length<1||net.Length>128)throw new VpnError("CREDENTIAL_INVALID",null);object peersO; if(!conn.TryGetValue("peers",out peersO)||!(peersO is System.Collections.IList))throw new VpnError("CONNECTION_INVALID",null);var peers=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Cast<object>((System.Collections.IList)peersO));if(peers.Length<1||peers.Length>8)throw new VpnError("CONNECTION_INVALID",null);
   // SetAccessRuleProtection(true,false) drops inherited rules, leaving full control only to
   // LocalSystem and Administrators, inherited by files and subfolders.
   var dir=System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),Service);RuntimePolicy.NoReparse(dir);System.IO.Directory.CreateDirectory(dir);var ds=new DirectorySecurity();ds.SetAccessRuleProtection(true,false);foreach(var sid in new[]{"S-1-5-18","S-1-5-32-544"})ds.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid),FileSystemRights.FullControl,System.Security.AccessControl.InheritanceFlags.ContainerInherit|System.Security.AccessControl.InheritanceFlags.ObjectInherit,System.Security.AccessControl.PropagationFlags.None,AccessControlType.Allow));System.IO.Directory.SetAccessControl(dir,ds);
   var config=System.IO.Path.Combine(dir,"network.toml");var cfg=new StringBuilder("instance_name = \"engineering-personal-vpn\"\ndhcp = true\nlisteners = []\n[network_identity]\nnetwork_name = "+Protocol.Json.Serialize(net)+"\n[secure_mode]\nenabled = true\n");foreach(var p in peers){var u=new Uri(Convert.ToString(p));if(u.Scheme!="tcp"||u.Host!="203.0.113.10"||u.Port!=11010||u.UserInfo!=""||u.AbsolutePath!="/"||u.Query!=""||u.Fragment!="")throw new VpnError("CONNECTION_INVALID",null);cfg.Append("[[peer]]\nuri = "+Protocol.Json.Serialize(u.AbsoluteUri.TrimEnd('/'))+"\n");}cfg.Append("[flags]\nprivate_mode = true\naccept_dns = false\nenable_exit_node = false\ndisable_ipv6 = true\n");System.IO.File.WriteAllText(config,cfg.ToString(),new UTF8Encoding(false));
   var existing=System.Linq.Enumerable.Any(ServiceController.GetServices(),delegate(ServiceController s){return s.ServiceName==Service;});
   if(!existing){
    // owner.json is written only on first install, so later connects by another user fail in
    // VerifyService instead of taking over the service.
    System.IO.File.WriteAllText(System.IO.Path.Combine(dir,"owner.json"),Protocol.Json.Serialize(new System.Collections.Generic.Dictionary<string,object>{{"ownerSid",ownerSid}}));NativeServiceInstaller.Install(Core,config);
   }else{using(var s=new ServiceController(Service)){s.Refresh();if(s.Status!=ServiceControllerStatus.Stopped)throw new VpnError("NETWORK_STOP_UNCONFIRMED",null);}}
   // The credential goes into the service environment before Start, and the wait for Running is
   // capped at 20 seconds.
   VerifyService();ServiceCredentialEnvironment.Write(cred);await Task.Run(delegate{using(var s=new ServiceController(Service)){s.Start();s.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(20));}});
  }

  /// <summary>
  /// Holds the baseline snapshot, pinned endpoint and target route, so the three callbacks given to
  /// Prove all check against the same PID and peer.
  /// </summary>
  private sealed class ObservedService{public WindowsServiceObservation.ServiceFacts before;public PinnedBusinessEndpoint endpoint;public TrustedRelayPath.AuthorityRoute target;public PrivilegedTunnel tunnel;
   public async Task<bool> Connected(){var output=await tunnel.Command("-p 127.0.0.1:15891 -o json -v route dump");return TrustedRelayPath.MatchesDump(output,target.PeerId,RuntimePolicy.AuthorityPublicKey);}
   public Task<HostProbe.Outcome> Probe(){return HostProbe.Probe(endpoint.Host,endpoint.Port,endpoint.CertificateSha256,5000,System.Threading.CancellationToken.None);}
   /// <summary>
   /// Stable fails if the service has left the running state, restarted under a new PID, or lost
   /// the RPC port. It also fails if the endpoint host now resolves to another peer or the route
   /// dump no longer matches the authority key.
   /// </summary>
   public async Task<bool> Stable(){var current=WindowsServiceObservation.Snapshot();if(current.State!=4||current.Pid!=before.Pid)return false;if(!await WindowsRpcOwnership.Owned(current.Pid,15891))return false;var peerOutput=await tunnel.Command("-p 127.0.0.1:15891 -o json -v peer list");var route=TrustedRelayPath.Find(Protocol.Json.Deserialize<object[]>(peerOutput),endpoint.Host);
    if(route==null||route.PeerId!=target.PeerId)return false;var routeOutput=await tunnel.Command("-p 127.0.0.1:15891 -o json -v route dump");return TrustedRelayPath.MatchesDump(routeOutput,target.PeerId,RuntimePolicy.AuthorityPublicKey);
   }
  }
  internal async Task<bool> PeerSessionPresent(){
   ObservedService observed;
   // Query exceptions keep their code, VpnError passes through, messages starting with
   // BUSINESS_INPUT_ keep their text, and anything else becomes LOCAL_QUERY_INVALID.
   try{
    observed=new ObservedService(){tunnel=this};
    // Win32 error 1060 means the service does not exist, which is reported as not connected. Other
    // query failures are errors.
    try{observed.before=WindowsServiceObservation.Snapshot();}catch(System.ComponentModel.Win32Exception e){if(e.NativeErrorCode!=1060)throw new VpnError("LOCAL_QUERY_INVALID",null);return false;}
    // States 1 and 3 report not connected instead of raising an error.
    if(observed.before.State==1 || observed.before.State==3)return false;
    // The runtime is verified only once a service may be running, so a first connect can still
    // install it.
    VerifyRuntime();
    // The RPC port must be owned by the snapshot PID, so the CLI answers below come from this
    // service and not from another process.
    if(observed.before.State!=4 || observed.before.Pid==0 || !await WindowsRpcOwnership.Owned(observed.before.Pid,15891))throw new VpnError("LOCAL_QUERY_INVALID",null);
    var peerOutput=await Command("-p 127.0.0.1:15891 -o json -v peer list");var peers=Protocol.Json.Deserialize<object[]>(peerOutput);
    // Ready when any peer has an open connection whose remote static key, an array of byte values,
    // base64-encodes to the authority key; for example [1,2,3] becomes "AQID".
    bool ready=Array.Exists(peers,delegate(object value){
     var row=value as System.Collections.Generic.Dictionary<string,object>;object peerO;if(row==null||!row.TryGetValue("peer",out peerO)||!(peerO is System.Collections.Generic.Dictionary<string,object>))return false;var peer=(System.Collections.Generic.Dictionary<string,object>)peerO;object connsO;if(!peer.TryGetValue("conns",out connsO)||!(connsO is object[]))return false;
     return Array.Exists((object[])connsO,delegate(object conn){var c=conn as System.Collections.Generic.Dictionary<string,object>;object closed,staticKey;return c!=null&&c.TryGetValue("is_closed",out closed)&&closed is bool&&!((bool)closed)&&c.TryGetValue("noise_remote_static_pubkey",out staticKey)&&staticKey is object[]&&Convert.ToBase64String(Array.ConvertAll((object[])staticKey,delegate(object o){return Convert.ToByte(o);}))==RuntimePolicy.AuthorityPublicKey;});
    });
    // A second snapshot confirms that the same PID ran and held the port across the peer query.
    if(ready){var currentAfter=WindowsServiceObservation.Snapshot();return currentAfter.State==4 && currentAfter.Pid==observed.before.Pid && await WindowsRpcOwnership.Owned(currentAfter.Pid,15891);}
    // With no direct authority connection, the route toward the pinned business endpoint's host is
    // proved instead; no route means not connected.
    observed.endpoint=PinnedBusinessEndpoint.Read(root);observed.target=TrustedRelayPath.Find(peers,observed.endpoint.Host);
    if(observed.target==null)return false;
    return await TrustedRelayPath.Prove(observed.Connected,observed.Probe,observed.Stable);
   }catch(ReadOnlyQueryException e){throw new VpnError(e.Code,null);}catch(VpnError){throw;}catch(Exception e){if((e.Message??"").StartsWith("BUSINESS_INPUT_",StringComparison.Ordinal))throw new VpnError(e.Message,null);throw new VpnError("LOCAL_QUERY_INVALID",null);}
  }
  /// <summary>
  /// The interface address is checked only when the peer session is present.
  /// </summary>
  internal async Task<bool> Healthy(){return await PeerSessionPresent() && PrivateAddressPresent();}
  private static bool PrivateAddressPresent(){
   // True when any interface that is up has a unicast address starting with the fixed prefix. Any
   // exception from enumerating interfaces gives false.
   try{return System.Linq.Enumerable.Any(System.Linq.Enumerable.SelectMany(System.Linq.Enumerable.Where(NetworkInterface.GetAllNetworkInterfaces(),delegate(NetworkInterface n){return n.OperationalStatus==OperationalStatus.Up;}),delegate(NetworkInterface n){return n.GetIPProperties().UnicastAddresses;}),delegate(UnicastIPAddressInformation a){return a.Address.ToString().StartsWith("10.144.144.");});}catch{return false;}
  }
 }
}
