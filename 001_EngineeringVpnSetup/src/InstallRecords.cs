/*
 * Fields-only records: an installed product version listing its member files by path, byte count
 * and SHA-256 string, and a link plan holding earlier bytes and an after hash.
 */
namespace Engineering.VpnSetup
{
    internal sealed class Member
    {
        public string path;
        public long bytes;
        public string sha256;
    }

    internal sealed class Installed
    {
        /// <summary>
        /// Every new instance starts with this product name until code assigns another.
        /// </summary>
        public string product = "EngineeringPersonalVPN";
        public string version;
        public Member[] files;
    }

    internal sealed class LinkPlan
    {
        public string path;
        public string target;
        public string working;
        public string icon;
        public string beforeTarget;
        public byte[] before;
        public string afterHash;
    }
}
