using Microsoft.Win32.SafeHandles;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Web.Script.Serialization;

namespace Engineering.PersonalVpn {
    /// <summary>
    /// Required is first, so it is the default value 0.
    /// </summary>
    enum WindowsPermissionOutcome { Required, OwnerCancelled, PolicyBlocked, Unsupported, Failed }
}
