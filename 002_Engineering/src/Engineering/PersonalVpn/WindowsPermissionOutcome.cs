/*
 * Five outcomes a Windows permission check can report, with Required as the default value.
 */
namespace Engineering.PersonalVpn {
    enum WindowsPermissionOutcome { Required, OwnerCancelled, PolicyBlocked, Unsupported, Failed }
}
