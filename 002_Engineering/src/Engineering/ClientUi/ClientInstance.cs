/*
 * Lets only one client per product, Windows user and session run at a time, and lets a later copy
 * ask the running one to show itself. The constructor tries to take a named mutex, and Owned
 * records whether it got it. The pipe name follows the same per-product, per-user, per-session
 * scheme. TryShow is the client side of the exchange and ReadShow is the server side: the client
 * writes "SHOW\n" and expects the single byte 1 back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Principal;

namespace Engineering.ClientUi {
 internal sealed class ClientInstance:IDisposable {
  readonly Mutex mutex;internal readonly string PipeName;
  internal bool Owned {get;private set;}
  internal ClientInstance(string product){
   string user=WindowsIdentity.GetCurrent().User.Value+"-"+Process.GetCurrentProcess().SessionId;
   // The mutex is created with initial ownership, but owned comes back true only if this call
   // created it, meaning no other instance holds the name in this session.
   PipeName="EngineeringClientShow-"+product+"-"+user;bool owned;mutex=new Mutex(true,@"Local\EngineeringClient-"+product+"-"+user,out owned);Owned=owned;}
  /// <summary>
  /// SetAccessRuleProtection(true,false) drops inherited rules, so only the current user's SID is
  /// granted read/write on the pipe.
  /// </summary>
  internal static PipeSecurity UserSecurity(){var security=new PipeSecurity();security.SetAccessRuleProtection(true,false);security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User,PipeAccessRights.ReadWrite,AccessControlType.Allow));return security;}
  /// <summary>
  /// Loops until all 5 header bytes arrive, so partial reads such as 3 then 2 bytes still succeed.
  /// The timeout applies to each read separately. On timeout, the abandoned read's exception is
  /// observed so it does not surface as unobserved.
  /// </summary>
  internal static async Task<bool> ReadShow(Stream stream,int timeout){var head=new byte[5];for(int total=0;total<head.Length;){var read=stream.ReadAsync(head,total,head.Length-total);var done=await Task.WhenAny(read,Task.Delay(timeout));if(done!=read){read.ContinueWith(t=>{var ignored=t.Exception;},TaskContinuationOptions.OnlyOnFaulted);return false;}var n=await read;if(n==0)return false;total+=n;}return Encoding.ASCII.GetString(head)=="SHOW\n";}
  /// <summary>
  /// Returns false on any exception, a connect or reply wait longer than 1500 ms, or any reply
  /// other than byte 1.
  /// </summary>
  internal static bool TryShow(string name){try{using(var pipe=new NamedPipeClientStream(".",name,PipeDirection.InOut,PipeOptions.Asynchronous)){pipe.Connect(1500);var request=Encoding.ASCII.GetBytes("SHOW\n");pipe.Write(request,0,request.Length);pipe.Flush();var answer=new byte[1];var read=pipe.ReadAsync(answer,0,1);if(!read.Wait(1500)){read.ContinueWith(t=>{var ignored=t.Exception;},TaskContinuationOptions.OnlyOnFaulted);return false;}return read.Result==1&&answer[0]==1;}}catch{return false;}}
  public void Dispose(){if(Owned){mutex.ReleaseMutex();Owned=false;}mutex.Dispose();}
 }
}
