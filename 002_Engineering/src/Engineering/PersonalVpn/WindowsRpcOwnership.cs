/*
 * Confirms that a given process owns a loopback TCP listener on a port by reading the IPv4 TCP
 * table with owning process IDs. Owned accepts a matching row in Listen state outright. For a row
 * in state 0 it makes a probe connection, and HasOwnedProbe rereads the table to match both ends
 * of that connection to the expected processes. ReadTable copies the native table and throws
 * VpnError on any malformed result.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Engineering.PersonalVpn {
    internal static class WindowsRpcOwnership {
        /// <summary>
        /// Bounds the reported table size before anything is allocated.
        /// </summary>
        private const int MaximumTableBytes = 16 * 1024 * 1024;
        private const int ProbeTimeoutMilliseconds = 600;
        private const int OwnerPidAll = 5;
        private const uint InsufficientBuffer = 122;
        private const uint Listen = 2;
        private const uint Established = 5;
        private const uint Loopback = 0x0100007f;
        [DllImport("iphlpapi.dll")]
        private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family, int tableClass, uint reserved);
        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentProcessId();
        /// <summary>
        /// Ports sit in network byte order in the low two bytes, and swapping them gives the host
        /// value: 8080 read as 0x901F becomes 0x1F90.
        /// </summary>
        private static int Port(uint word) { return (int)((word & 0xff) << 8 | (word >> 8) & 0xff); }
        /// <summary>
        /// A listener row has the port locally, no remote address or port, and state Listen or 0.
        /// </summary>
        private static bool IsListenerRow(Row row, int port) { return Port(row.LocalPort) == port && row.RemoteAddress == 0 && Port(row.RemotePort) == 0 && (row.State == Listen || row.State == 0); }
        private static bool IsExpectedListener(Row row, uint pid, int port) { return IsListenerRow(row, port) && row.Pid == pid && row.LocalAddress == Loopback; }
        internal static bool HasOwnedProbe(Row[] rows, uint servicePid, uint clientPid, int servicePort, int clientPort) {
            if (servicePid == 0 || clientPid == 0 || servicePid == clientPid || servicePort < 1 || servicePort > 65535 || clientPort < 1 || clientPort > 65535 || servicePort == clientPort) return false;
            Row[] listeners = rows.Where(row => IsListenerRow(row, servicePort) && (row.LocalAddress == Loopback || row.LocalAddress == 0)).ToArray();
            // Listeners bound to any address count too. A wildcard listener on the same port
            // beside the expected loopback one therefore makes the check fail.
            if (listeners.Length != 1 || !IsExpectedListener(listeners[0], servicePid, servicePort)) return false;
            Row[] established = rows.Where(row => row.State == Established && row.LocalAddress == Loopback && row.RemoteAddress == Loopback).ToArray();
            Row[] service = established.Where(row => Port(row.LocalPort) == servicePort && Port(row.RemotePort) == clientPort).ToArray();
            Row[] client = established.Where(row => Port(row.LocalPort) == clientPort && Port(row.RemotePort) == servicePort).ToArray();
            return service.Length == 1 && service[0].Pid == servicePid && client.Length == 1 && client[0].Pid == clientPid;
        }
        internal static async Task<bool> Owned(uint pid, int port) {
            if (pid == 0 || port < 1 || port > 65535) return false;
            Row[] listeners = ReadTable().Where(row => IsListenerRow(row, port) && (row.LocalAddress == Loopback || row.LocalAddress == 0)).ToArray();
            if (listeners.Length != 1 || !IsExpectedListener(listeners[0], pid, port)) return false;
            if (listeners[0].State == Listen) return true;
            using (TcpClient client = new TcpClient(AddressFamily.InterNetwork)) {
                Task connect = client.ConnectAsync(IPAddress.Loopback, port);
                if (await Task.WhenAny(connect, Task.Delay(ProbeTimeoutMilliseconds)).ConfigureAwait(false) != connect) {
                    // After a timeout the connect task is left running, and this continuation
                    // observes its fault so it does not stay unobserved.
                    connect.ContinueWith(faulted => { AggregateException ignored = faulted.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                    return false;
                }
                await connect.ConfigureAwait(false);
                IPEndPoint local = (IPEndPoint)client.Client.LocalEndPoint;
                if (!local.Address.Equals(IPAddress.Loopback)) return false;
                // The table is reread after connecting so that the probe's rows, keyed by its
                // local port, are present.
                return HasOwnedProbe(ReadTable(), pid, GetCurrentProcessId(), port, local.Port);
            }
        }
        private static Row[] ReadTable() {
            int size = 0;
            // The first call passes no buffer so that the native call reports the needed size; any
            // other result is treated as an error.
            uint result = GetExtendedTcpTable(IntPtr.Zero, ref size, false, 2, OwnerPidAll, 0);
            if (result != InsufficientBuffer) throw new VpnError("LOCAL_QUERY_INVALID", null);
            // The table can grow between calls, so an insufficient-buffer reply retries with the
            // updated size, up to three times. The finally frees each buffer, including on
            // continue.
            for (int attempt = 0; attempt < 3; attempt++) {
                if (size < 4 || size > MaximumTableBytes) throw new VpnError("LOCAL_QUERY_INVALID", null);
                int capacity = size;
                IntPtr table = Marshal.AllocHGlobal(capacity);
                try {
                    result = GetExtendedTcpTable(table, ref size, false, 2, OwnerPidAll, 0);
                    if (result == InsufficientBuffer) continue;
                    if (result != 0 || size < 4 || size > capacity) throw new VpnError("LOCAL_QUERY_INVALID", null);
                    int count = Marshal.ReadInt32(table);
                    int rowSize = Marshal.SizeOf(typeof(Row));
                    // The buffer holds a four-byte count followed by rows; with 24-byte rows and
                    // size 244, count may be at most 10.
                    if (count < 0 || count > (size - 4) / rowSize) throw new VpnError("LOCAL_QUERY_INVALID", null);
                    Row[] rows = new Row[count];
                    for (int index = 0; index < count; index++) rows[index] = (Row)Marshal.PtrToStructure(IntPtr.Add(table, 4 + index * rowSize), typeof(Row));
                    return rows;
                } finally { Marshal.FreeHGlobal(table); }
            }
            throw new VpnError("LOCAL_QUERY_INVALID", null);
        }
        /// <summary>
        /// Field order must match the native row read by PtrToStructure.
        /// </summary>
        internal struct Row { internal uint State; internal uint LocalAddress; internal uint LocalPort; internal uint RemoteAddress; internal uint RemotePort; internal uint Pid; }
    }
}
