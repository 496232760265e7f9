/*
 * Runs a privileged VPN tunnel. Tunnel sends connect and stop through one shared execution gate to
 * a privileged bridge, and asks a probe bound to the current Windows user's SID about health and
 * peer sessions. ReconnectIntent tracks whether reconnecting is still wanted, and
 * ClientInstanceLease marks whether this process created a named mutex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace Engineering.PersonalVpn {
internal sealed class Tunnel {
 private readonly TunnelExecutionGate operations=new TunnelExecutionGate();
 private readonly PrivilegedTunnel probe=new PrivilegedTunnel(WindowsIdentity.GetCurrent().User.Value);
 internal Task Connect(Dictionary<string,object> grant,CancellationToken cancellation)=>operations.Connect(()=>PrivilegedBridge.Run("connect",grant),cancellation);
 internal Task Stop()=>operations.Stop(StopOwned);
 private async Task StopOwned(){
  // Stop is skipped when the service is absent or already Stopped; the controller is disposed
  // before the bridge call is awaited.
  ServiceController svc=ServiceController.GetServices().FirstOrDefault(s=>s.ServiceName==PrivilegedTunnel.Service);
  if(svc==null)return;
  using(svc){svc.Refresh();if(svc.Status==ServiceControllerStatus.Stopped)return;}
  await PrivilegedBridge.Run("stop",null);}
 internal Task<bool> Healthy()=>probe.Healthy();
 internal Task<bool> PeerSessionPresent()=>probe.PeerSessionPresent();
}

internal sealed class ReconnectIntent {
 internal bool Requested{get;private set;}
 internal void GrantSaved()=>Requested=true;
 internal void StopRequested()=>Requested=false;
 /// <summary>
 /// Unusable saved credentials or a listed fatal code clear the intent; any other code keeps the
 /// earlier value, so after GrantSaved a transient code returns true.
 /// </summary>
 internal bool Failure(string code,bool savedUsable){if(!savedUsable||new[]{"SESSION_INVALID","INVALID_CREDENTIALS","ACCOUNT_DISABLED","DEVICE_KEY_CHANGED","CONNECTION_INVALID","CREDENTIAL_INVALID","RUNTIME_MISMATCH","RUNTIME_MISSING","SERVICE_OTHER_USER","SERVICE_OWNER_UNCONFIRMED","REVOCATION_UNCONFIRMED"}.Contains(code))Requested=false;return Requested;}
}

internal sealed class ClientInstanceLease:IDisposable {
 private readonly Mutex mutex;
 internal bool Owned{get;private set;}
 /// <summary>
 /// Owned is true only when this call created the mutex; an existing mutex of that name leaves it
 /// false.
 /// </summary>
 internal ClientInstanceLease(string name){bool created;mutex=new Mutex(true,name,out created);Owned=created;}
 /// <summary>
 /// Release only when owned, since releasing an unowned mutex throws.
 /// </summary>
 public void Dispose(){if(Owned){mutex.ReleaseMutex();Owned=false;}mutex.Dispose();}
}
}
