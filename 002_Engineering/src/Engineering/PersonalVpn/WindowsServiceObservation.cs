/*
 * Writes a diagnostic line about the privileged tunnel service for non-administrator users during
 * connect and stop operations. Snapshot opens the service control manager and the service named by
 * PrivilegedTunnel.Service, then reads its status and process facts, throwing Win32Exception on
 * any failing step. Record adds that snapshot, the caller's error details and the operation id to
 * a daily JSON Lines file under local application data, and it swallows every failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace Engineering.PersonalVpn {
    internal static class WindowsServiceObservation {
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenSCManager(string machine, string database, uint rights);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenService(IntPtr manager, string name, uint rights);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool QueryServiceStatusEx(IntPtr service, int level, ref ServiceFacts facts, int size, out int needed);
        [DllImport("advapi32.dll")]
        private static extern bool CloseServiceHandle(IntPtr handle);
        internal static ServiceFacts Snapshot() {
            IntPtr manager = OpenSCManager(null, null, 1);
            if (manager == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            IntPtr service = IntPtr.Zero;
            try {
                service = OpenService(manager, PrivilegedTunnel.Service, 0x0004);
                if (service == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                ServiceFacts facts = new ServiceFacts();
                int needed;
                // The size passed must match ServiceFacts, whose nine uint fields follow the
                // native status layout.
                if (!QueryServiceStatusEx(service, 0, ref facts, Marshal.SizeOf(typeof(ServiceFacts)), out needed)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                return facts;
            } finally {
                // Handles are closed in reverse order of opening, and the service handle only if
                // it was obtained.
                if (service != IntPtr.Zero) CloseServiceHandle(service);
                CloseServiceHandle(manager);
            }
        }
        internal static void Record(string phase, string operation, string id, Exception error = null) {
            try {
                // Nothing is recorded for administrators, for operations other than connect and
                // stop, or for ids that are not 32 lowercase hex digits; a null id fails the
                // match.
                if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) return;
                if ((operation != "connect" && operation != "stop") || !Regex.IsMatch(id ?? "", "^[a-f0-9]{32}$")) return;
                string state = "unknown";
                uint pid = 0;
                uint exitCode = 0;
                uint specific = 0;
                // A failed snapshot keeps the state unknown and the codes zero rather than
                // dropping the record.
                try {
                    ServiceFacts facts = Snapshot();
                    // Other states are written as, for example, state-3.
                    state = facts.State == 4 ? "Running" : facts.State == 1 ? "Stopped" : "state-" + facts.State;
                    pid = facts.Pid;
                    exitCode = facts.ExitCode;
                    specific = facts.SpecificExitCode;
                } catch { }
                string owner = WindowsIdentity.GetCurrent().User.Value;
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EngineeringPersonalVPN", "diagnostics");
                // The reparse check runs both before and after ProtectDirectory, so the directory
                // is checked again once protection is applied.
                RuntimePolicy.NoReparse(directory);
                RuntimePolicy.ProtectDirectory(directory, owner);
                RuntimePolicy.NoReparse(directory);
                System.ComponentModel.Win32Exception exception = error as System.ComponentModel.Win32Exception;
                VpnError vpnError = error as VpnError;
                string errorCode = vpnError == null ? null : vpnError.Code;
                // Codes other than 1 to 96 uppercase letters or underscores are written as null.
                if (errorCode != null && !Regex.IsMatch(errorCode, "^[A-Z_]{1,96}$")) errorCode = null;
                string line = Protocol.Json.Serialize(new {
                    at = DateTime.UtcNow.ToString("o"), kind = "vpn-owned-service-operation", phase, operation, operationId = id, pid = Process.GetCurrentProcess().Id,
                    serviceState = state, servicePid = pid, serviceExitCode = exitCode, serviceSpecificExitCode = specific,
                    errorType = error == null ? null : error.GetType().FullName,
                    nativeError = exception == null ? (int?)null : exception.NativeErrorCode,
                    code = errorCode, privateValues = false }) + "\n";
                // One file per UTC day, named from the yyyyMMdd date.
                string path = Path.Combine(directory, "service-operations-" + DateTime.UtcNow.ToString("yyyyMMdd") + ".jsonl");
                RuntimePolicy.NoReparse(path);
                using (FileStream stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read)) {
                    // Once a file exceeds 1 MiB, nothing more is appended to it. The check comes
                    // before the write, so one last line can take the file past the limit.
                    if (stream.Length > 1024 * 1024) return;
                    // OpenOrCreate does not start at the end, so the seek makes each write an
                    // append.
                    stream.Seek(0, SeekOrigin.End);
                    byte[] bytes = Encoding.UTF8.GetBytes(line);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush();
                }
            } catch { }
        }
        internal struct ServiceFacts { internal uint Type; internal uint State; internal uint Accepted; internal uint ExitCode; internal uint SpecificExitCode; internal uint Checkpoint; internal uint WaitHint; internal uint Pid; internal uint Flags; }
    }
}
