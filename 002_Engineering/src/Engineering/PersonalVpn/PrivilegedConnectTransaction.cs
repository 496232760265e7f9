/*
 * Runs a privileged connect as a transaction: connect, then confirm tunnel health, then stop the
 * owned connection on failure, unless the failure code means local state is unconfirmed.
 */
using System;
using System.Threading.Tasks;
namespace Engineering.PersonalVpn { internal static class PrivilegedConnectTransaction {
 /// <summary>
 /// A null or unhealthy confirm outcome becomes a VpnError, and a pending private address maps to
 /// PRIVATE_ADDRESS_NOT_READY. Unconfirmed query codes are rethrown without calling stopOwned.
 /// Otherwise, a stopOwned failure replaces the original error with NETWORK_CLEANUP_UNCONFIRMED,
 /// and ExceptionDispatchInfo keeps the original stack trace.
 /// </summary>
 internal static async Task Execute(Func<Task> connect,Func<Task<TunnelHealthWait.Outcome>> confirm,Func<Task> stopOwned) { Exception failure=null; try { await connect(); TunnelHealthWait.Outcome confirmed=await confirm(); if (confirmed==null) throw new VpnError("VPN_HEALTH_UNCONFIRMED"); if (!confirmed.Healthy) throw new VpnError(confirmed.Failure=="PRIVATE_ADDRESS_PENDING"?"PRIVATE_ADDRESS_NOT_READY":"VPN_HEALTH_UNCONFIRMED"); } catch (Exception exception) { failure=exception; } if (failure!=null) { VpnError vpnFailure=failure as VpnError; ReadOnlyQueryException queryFailure=failure as ReadOnlyQueryException; if (LocalQueryFaultPolicy.IsUnconfirmed(vpnFailure==null?(queryFailure==null?"":queryFailure.Code):vpnFailure.Code)) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw(); try { await stopOwned(); } catch (Exception) { throw new VpnError("NETWORK_CLEANUP_UNCONFIRMED"); } System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw(); } }
}}
