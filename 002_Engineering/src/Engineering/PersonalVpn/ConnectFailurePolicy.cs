/*
 * Sorts connect failure codes. Unconfirmed health, an address that is not ready, and unconfirmed
 * cleanup all pause later attempts.
 */
namespace Engineering.PersonalVpn {
 internal static class ConnectFailurePolicy {
  internal static bool CleanupUnconfirmed(string code){return code=="NETWORK_CLEANUP_UNCONFIRMED";}
  internal static bool PauseAfterAttempt(string code){return code=="VPN_HEALTH_UNCONFIRMED"||code=="PRIVATE_ADDRESS_NOT_READY"||CleanupUnconfirmed(code);}
 }
}
