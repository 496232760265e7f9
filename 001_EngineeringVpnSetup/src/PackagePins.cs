/*
 * Holds a fixed package version and a list of seven file entries, each pairing a relative path
 * with an expected byte size and a SHA-256 digest.
 */
namespace Engineering.VpnSetup
{
    internal static class PackagePins
    {
        /// <summary>
        /// Because this is a const, assemblies that reference it copy the value when they compile,
        /// so changing it means rebuilding them too.
        /// </summary>
        internal const string Version = "1.0.18";
        /// <summary>
        /// Readonly only stops the field from being reassigned; the array's elements can still be
        /// changed. Paths use forward slashes, and any change to a file makes its size and
        /// 64-hex-digit digest stale.
        /// </summary>
        internal static readonly Member[] Files = new Member[]{new Member(){path = "easytier/easytier-cli.exe", bytes = 9973248L, sha256 = "d8783e851e944b44a9b71b39fd02f227ec0a2a82b3165c55ead5dd32dcde53a1"}, new Member(){path = "easytier/easytier-core.exe", bytes = 24395776L, sha256 = "da7eb2d24b5416f3d3407636949e964a0750e3f9dc53a828cb6799a57ead445d"}, new Member(){path = "easytier/Packet.dll", bytes = 220032L, sha256 = "c7c03a87eac7243ccbe331554624b18803010b740e311fc8cfddb573096eacac"}, new Member(){path = "easytier/WinDivert64.sys", bytes = 94144L, sha256 = "8da085332782708d8767bcace5327a6ec7283c17cfb85e40b03cd2323a90ddc2"}, new Member(){path = "easytier/wintun.dll", bytes = 427552L, sha256 = "e5da8447dc2c320edc0fc52fa01885c103de8c118481f683643cacc3220dafce"}, new Member(){path = "employee-connection.json", bytes = 154L, sha256 = "87e40f4478743b24354a0585ed1d01989ec3076e1e2829b3a0163b1c8dbf274c"}, new Member(){path = "EngineeringPersonalVPN.exe", bytes = 1241600L, sha256 = "4b4c5ebb846afa26be66dbf61014304be3371878e7ae9a8cc2e4a9ce9df1074a"}};
    }
}
