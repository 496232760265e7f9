/*
 * Checks that a host address is reached through one expected peer and that this peer's static key
 * matches an expected value. Find scans decoded route entries for the one whose IPv4 address
 * equals the host and returns its peer id. MatchesDump parses a text route dump, finds that peer's
 * RoutePeerInfo block and compares its 32 key bytes, as base64, to the expected string. Prove runs
 * a before-check, a pinned TLS probe and an after-check in that order. TunnelExecutionGate lets
 * only one connect or stop action run at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Engineering.PersonalVpn
{
    internal static class TrustedRelayPath
    {
        private static Dictionary<string, object> Map(object o) { return o as Dictionary<string, object>; }
        /// <summary>
        /// Accepts only boxed int, long, uint or ulong, so a double or string throws
        /// INTEGER_REQUIRED; Convert.ToUInt32 still throws OverflowException for negative values or
        /// values above uint.MaxValue.
        /// </summary>
        private static uint Number(object o)
        {
            if (!(o is int) && !(o is long) && !(o is uint) && !(o is ulong)) throw new FormatException("INTEGER_REQUIRED");
            return Convert.ToUInt32(o, CultureInfo.InvariantCulture);
        }
        internal sealed class AuthorityRoute { internal uint PeerId; }
        internal static AuthorityRoute Find(object[] pairs, string host)
        {
            byte[] octets = IPAddress.Parse(host).GetAddressBytes();
            if (octets.Length != 4) throw new FormatException("IPV4_REQUIRED");
            uint expected = ((uint)octets[0] << 24) | ((uint)octets[1] << 16) | ((uint)octets[2] << 8) | octets[3];
            AuthorityRoute result = null;
            foreach (object pair in pairs)
            {
                Dictionary<string, object> p = Map(pair); object route;
                // Entries without a route or ipv4_addr are skipped, but once ipv4_addr is present,
                // any deviation from the nested address/addr shape throws.
                if (p == null || !p.TryGetValue("route", out route)) continue;
                Dictionary<string, object> r = Map(route); object value;
                if (r == null || !r.TryGetValue("ipv4_addr", out value) || value == null) continue;
                Dictionary<string, object> addr = Map(value); if (addr == null) throw new FormatException("IPV4_SCHEMA");
                if (!addr.TryGetValue("address", out value)) throw new FormatException("IPV4_SCHEMA");
                Dictionary<string, object> core = Map(value); if (core == null || !core.TryGetValue("addr", out value)) throw new FormatException("IPV4_SCHEMA");
                if (Number(value) != expected) continue;
                // Only routes that were already accepted count here, so a first match skipped for
                // low cost does not make a later match ambiguous.
                if (result != null) throw new FormatException("AMBIGUOUS_AUTHORITY_ROUTE");
                object peer, cost;
                if (!r.TryGetValue("peer_id", out peer) || !r.TryGetValue("cost", out cost)) throw new FormatException("ROUTE_SCHEMA");
                uint peerId = Number(peer); if (peerId == 0U) throw new FormatException("ROUTE_ID");
                // Matching routes with cost 0 or 1 are skipped rather than rejected, so null is
                // returned when no matching route has cost 2 or more.
                uint metric = Number(cost); if (metric < 2U) continue;
                result = new AuthorityRoute { PeerId = peerId };
            }
            return result;
        }
        private static bool Word(char c) { return char.IsLetterOrDigit(c) || c == '_'; }
        /// <summary>
        /// Starts scanning after the opening quote at index at; a backslash skips the next
        /// character, so in "a\"b" the escaped quote is passed over and the index of the final
        /// quote is returned.
        /// </summary>
        private static int QuotedEnd(string s, int at)
        {
            for (int j = at + 1; j < s.Length; j++) { if (s[j] == '\\') j++; else if (s[j] == '"') return j; }
            throw new FormatException("TRUNCATED_STRING");
        }
        /// <summary>
        /// Returns the index where the bracket stack first empties, which is the closer matching
        /// the opener at index at; brackets inside quoted strings are ignored, and more than 64
        /// open levels throws DEPTH.
        /// </summary>
        private static int GroupEnd(string s, int at)
        {
            Stack<char> expected = new Stack<char>();
            for (int i = at; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '"') { i = QuotedEnd(s, i); continue; }
                if (c == '{' || c == '[' || c == '(') { expected.Push(c); if (expected.Count > 64) throw new FormatException("DEPTH"); }
                if (c == '}' || c == ']' || c == ')')
                {
                    if (expected.Count == 0) throw new FormatException("UNBALANCED");
                    char open = expected.Pop();
                    if ((c == '}' && open != '{') || (c == ']' && open != '[') || (c == ')' && open != '(')) throw new FormatException("UNBALANCED");
                    if (expected.Count == 0) return i;
                }
            }
            throw new FormatException("TRUNCATED_GROUP");
        }
        /// <summary>
        /// Collects the text between the braces of every whole-word occurrence of type followed by
        /// optional whitespace and '{'; e.g. "A { x: 1 }" with type "A" yields " x: 1 ".
        /// </summary>
        private static List<string> Bodies(string s, string type)
        {
            List<string> result = new List<string>();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '"') { i = QuotedEnd(s, i); continue; }
                if (i + type.Length > s.Length || string.CompareOrdinal(s, i, type, 0, type.Length) != 0 || (i > 0 && Word(s[i - 1]))) continue;
                int j = i + type.Length; if (j < s.Length && Word(s[j])) continue;
                while (j < s.Length && char.IsWhiteSpace(s[j])) j++;
                if (j >= s.Length || s[j] != '{') continue;
                // Jumping to the closing brace means occurrences nested inside a captured body are
                // not collected separately.
                int end = GroupEnd(s, j); result.Add(s.Substring(j + 1, end - j - 1)); i = end;
            }
            return result;
        }
        /// <summary>
        /// Splits only on top-level commas, because quotes and bracket groups are skipped whole;
        /// "peer_id: 7, k: [1, 2]" gives peer_id → "7" and k → "[1, 2]".
        /// </summary>
        private static Dictionary<string, string> Fields(string body)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
            int start = 0;
            // Running to i == body.Length flushes the last part, which has no trailing comma.
            for (int i = 0; i <= body.Length; i++)
            {
                if (i < body.Length && body[i] == '"') { i = QuotedEnd(body, i); continue; }
                if (i < body.Length && (body[i] == '{' || body[i] == '[' || body[i] == '(')) { i = GroupEnd(body, i); continue; }
                if (i < body.Length && body[i] != ',') continue;
                // Empty parts, such as one after a trailing comma, are ignored.
                string part = body.Substring(start, i - start).Trim(); start = i + 1; if (part.Length == 0) continue;
                int colon = part.IndexOf(':'); if (colon < 1) throw new FormatException("FIELD_SCHEMA");
                string key = part.Substring(0, colon).Trim(); if (!Regex.IsMatch(key, "^[a-z_][a-z0-9_]*$")) throw new FormatException("FIELD_NAME");
                if (result.ContainsKey(key)) throw new FormatException("DUPLICATE_FIELD"); result.Add(key, part.Substring(colon + 1).Trim());
            }
            return result;
        }
        internal static bool MatchesDump(string text, uint peerId, string expectedBase64)
        {
            if (text == null || text.Length > 1024 * 1024) throw new FormatException("DUMP_SIZE");
            // The dump arrives as a JSON-serialized string, so it is decoded before its own
            // structure is parsed.
            string body = Protocol.Json.Deserialize<string>(text);
            if (body == null || !body.TrimStart().StartsWith("PeerRoute {", StringComparison.Ordinal)) throw new FormatException("DUMP_SCHEMA");
            // The top-level PeerRoute group must close at the last character; anything after it
            // throws.
            body = body.Trim(); if (GroupEnd(body, body.IndexOf('{')) != body.Length - 1) throw new FormatException("TRAILING_DUMP_DATA");
            // Exactly one SyncedRouteInfo block is required.
            List<string> synced = Bodies(body, "SyncedRouteInfo"); if (synced.Count != 1) throw new FormatException("SYNC_SCOPE");
            string infos; if (!Fields(synced[0]).TryGetValue("peer_infos", out infos)) throw new FormatException("PEER_INFOS_MISSING");
            int matches = 0; bool proven = false;
            foreach (string info in Bodies(infos, "RoutePeerInfo"))
            {
                Dictionary<string, string> values = Fields(info); string peerText;
                if (!values.TryGetValue("peer_id", out peerText)) throw new FormatException("PEER_ID_MISSING");
                // NumberStyles.None allows only digits, so signs, spaces or hex text throw
                // PEER_ID_SCHEMA.
                uint candidate; if (!uint.TryParse(peerText, NumberStyles.None, CultureInfo.InvariantCulture, out candidate)) throw new FormatException("PEER_ID_SCHEMA");
                if (candidate != peerId) continue;
                if (++matches > 1) throw new FormatException("DUPLICATE_PEER_ID");
                // A matching peer with no key yields false rather than an error.
                string key; if (!values.TryGetValue("noise_static_pubkey", out key)) return false;
                if (key.Length < 2 || key[0] != '[' || key[key.Length - 1] != ']') throw new FormatException("KEY_SCHEMA");
                // A trailing comma inside the brackets is removed so Split does not yield an extra
                // empty entry.
                string inner = key.Substring(1, key.Length - 2).Trim(); if (inner.EndsWith(",", StringComparison.Ordinal)) inner = inner.Substring(0, inner.Length - 1);
                string[] raw = inner.Split(',');
                // A key with any count other than 32 entries yields false.
                if (raw.Length != 32) return false;
                byte[] derived = new byte[32];
                for (int i = 0; i < 32; i++)
                    if (!byte.TryParse(raw[i].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out derived[i])) throw new FormatException("KEY_BYTE");
                // Since a second match throws, proven always reflects the single matching peer's
                // key.
                proven = string.Equals(Convert.ToBase64String(derived), expectedBase64, StringComparison.Ordinal);
            }
            // False when the peer id never appears.
            return matches == 1 && proven;
        }
        internal static async Task<bool> Prove(Func<Task<bool>> keyAndRouteBefore, Func<Task<HostProbe.Outcome>> pinnedTls, Func<Task<bool>> unchangedContextAfter)
        {
            // Each stage short-circuits: a failed before-check returns false without probing, and
            // the after-check runs only if the probe succeeded.
            if (!await keyAndRouteBefore()) return false;
            HostProbe.Outcome probe = await pinnedTls();
            if (probe == null) return false;
            // These two probe reasons become a thrown VpnError instead of a false result.
            if (probe.Reason == "PROBE_TLS_UNAUTHENTICATED" || probe.Reason == "PROBE_INPUT_INVALID") throw new VpnError("PRIVATE_HOST_CERTIFICATE_REJECTED", null);
            return probe.Ok && await unchangedContextAfter();
        }
    }

    internal sealed class TunnelExecutionGate
    {
        /// <summary>
        /// One permit serializes every Connect and Stop across this instance.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        internal async Task Connect(Func<Task> action, CancellationToken cancellation)
        {
            // Cancellation is rechecked after the action, so a connect cancelled while running
            // still throws OperationCanceledException, and finally always releases the permit.
            await gate.WaitAsync(cancellation);
            try { cancellation.ThrowIfCancellationRequested(); await action(); cancellation.ThrowIfCancellationRequested(); }
            finally { gate.Release(); }
        }
        internal async Task Stop(Func<Task> action)
        {
            // Stop waits without a token, so it queues behind a running Connect and cannot be
            // cancelled.
            await gate.WaitAsync();
            try { await action(); }
            finally { gate.Release(); }
        }
    }
}
