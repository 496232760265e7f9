/*
 * Tests the privileged helper's checks: bounded local CLI queries, choosing and proving the relay
 * route, TCP-table ownership of the RPC port, refusing request files outside the helper folder,
 * runtime hash checks, the exact accepted result shape, and permission guidance text. Routes and
 * dumps are built as strings and passed through Protocol.Json so the parsers see the same JSON
 * forms they read in use.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Engineering.PersonalVpn;
using Xunit;

namespace Engineering.Tests {
    public class HelperTests {
        /// <summary>
        /// Runs a script under /bin/sh -c with a time budget in milliseconds and an output limit.
        /// The script is wrapped in double quotes, so it must not contain any.
        /// </summary>
        static Task<string> Shell(string script, int budget = 4000, int limit = 1000) {
            return ReadOnlyCliQuery.Run(new ProcessStartInfo("/bin/sh") { Arguments = "-c \"" + script + "\"", UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }, budget, limit);
        }

        [Fact]
        public async Task LocalQueryIsBoundedInOutputAndTime() {
            // Standard output comes back verbatim, trailing newline included.
            Assert.Equal("peer list\n", await Shell("echo peer list"));
            // A non-zero exit is reported as a query failure, not as output.
            Assert.Equal("LOCAL_QUERY_FAILED", (await Assert.ThrowsAsync<ReadOnlyQueryException>(() => Shell("exit 3"))).Code);
            // 5000 bytes against a limit of 1000 raises the output-limit code.
            Assert.Equal("LOCAL_QUERY_OUTPUT_LIMIT", (await Assert.ThrowsAsync<ReadOnlyQueryException>(() => Shell("yes | head -c 5000"))).Code);
            // exec makes sleep the started process itself rather than a child of the shell. The
            // 300 ms budget then ends in a timeout code.
            Assert.Equal("LOCAL_QUERY_TIMEOUT", (await Assert.ThrowsAsync<ReadOnlyQueryException>(() => Shell("exec sleep 30", 300))).Code);
            // Start info without redirected streams is refused with ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => ReadOnlyCliQuery.Run(new ProcessStartInfo("/bin/sh") { UseShellExecute = false }));
        }

        static object[] Peers(params string[] routes) {
            return Protocol.Json.Deserialize<object[]>("[" + string.Join(",", routes) + "]");
        }
        /// <summary>
        /// One route entry: a numeric address with a /24 prefix length, a peer id and a cost.
        /// </summary>
        static string Route(uint address, int peer, int cost) {
            return "{\"route\":{\"ipv4_addr\":{\"address\":{\"addr\":" + address + "},\"network_length\":24},\"peer_id\":" + peer + ",\"cost\":" + cost + "}}";
        }

        [Fact]
        public void RelayRouteIsTheOneRouteToTheHost() {
            const uint host = 177246209, other = 177246210;
            // Of the three entries, the route through peer 7 is chosen. The route to the other
            // address and the entry with no route are skipped.
            Assert.Equal(7U, TrustedRelayPath.Find(Peers(Route(other, 3, 2), Route(host, 7, 2), "{\"peer\":{}}"), "10.144.144.1").PeerId);
            // A route with cost 1 is not taken as a relay route, so Find returns null.
            Assert.Null(TrustedRelayPath.Find(Peers(Route(host, 7, 1)), "10.144.144.1"));
            // Two routes to the host through different peers are refused as ambiguous; the lower
            // cost is not chosen.
            Assert.Equal("AMBIGUOUS_AUTHORITY_ROUTE", Assert.Throws<FormatException>(() => TrustedRelayPath.Find(Peers(Route(host, 7, 2), Route(host, 8, 3)), "10.144.144.1")).Message);
        }

        /// <summary>
        /// Serializes the text as a JSON string, so MatchesDump always receives JSON-encoded dump
        /// text.
        /// </summary>
        static string Dump(string body) { return Protocol.Json.Serialize(body); }
        /// <summary>
        /// Mimics a debug-printed peer record whose key is a comma-separated decimal byte list.
        /// </summary>
        static string Peer(int id, string key) { return "RoutePeerInfo { peer_id: " + id + ", noise_static_pubkey: [" + key + "] }"; }

        [Fact]
        public void RouteDumpProvesThePinnedPeerKey() {
            // pinned lists the decoded authority key bytes in decimal; other is 32 bytes of 9.
            string pinned = string.Join(", ", Convert.FromBase64String(RuntimePolicy.AuthorityPublicKey)), other = string.Join(", ", Enumerable.Repeat(9, 32));
            Func<string, string> info = peers => "SyncedRouteInfo { peer_infos: [" + peers + "], version: 3 }";
            // A match needs peer 7's key to equal the pinned key; other peers in the list do not
            // matter.
            Assert.True(TrustedRelayPath.MatchesDump(Dump("PeerRoute { synced_route_info: " + info(Peer(3, other) + ", " + Peer(7, pinned)) + " }"), 7, RuntimePolicy.AuthorityPublicKey));
            Assert.False(TrustedRelayPath.MatchesDump(Dump("PeerRoute { synced_route_info: " + info(Peer(7, other)) + " }"), 7, RuntimePolicy.AuthorityPublicKey));
            // Any text after the closing brace is refused instead of ignored.
            Assert.Equal("TRAILING_DUMP_DATA", Assert.Throws<FormatException>(() => TrustedRelayPath.MatchesDump(Dump("PeerRoute { synced_route_info: " + info(Peer(7, pinned)) + " } x"), 7, RuntimePolicy.AuthorityPublicKey)).Message);
            // A second synced-info block under another field is refused, even if it is empty.
            Assert.Equal("SYNC_SCOPE", Assert.Throws<FormatException>(() => TrustedRelayPath.MatchesDump(Dump("PeerRoute { a: " + info(Peer(7, pinned)) + ", b: " + info("") + " }"), 7, RuntimePolicy.AuthorityPublicKey)).Message);
            // A repeated peer id is refused even when both copies carry the pinned key.
            Assert.Equal("DUPLICATE_PEER_ID", Assert.Throws<FormatException>(() => TrustedRelayPath.MatchesDump(Dump("PeerRoute { synced_route_info: " + info(Peer(7, pinned) + ", " + Peer(7, pinned)) + " }"), 7, RuntimePolicy.AuthorityPublicKey)).Message);
        }

        /// <summary>
        /// Swaps the two low bytes to match the network-order layout of the rows. For example,
        /// 15891 (0x3E13) becomes 0x133E.
        /// </summary>
        static uint Port(int port) { return (uint)(((port & 0xff) << 8) | (port >> 8)); }
        static WindowsRpcOwnership.Row Row(uint state, uint local, int localPort, uint remote, int remotePort, uint pid) {
            // A remote port of 0 is kept as 0 rather than swapped.
            return new WindowsRpcOwnership.Row { State = state, LocalAddress = local, LocalPort = Port(localPort), RemoteAddress = remote, RemotePort = remotePort == 0 ? 0 : Port(remotePort), Pid = pid };
        }

        [Fact]
        public void RpcPortOwnershipNeedsBothEndsOfTheProbe() {
            const uint loopback = 0x0100007f;
            // A state-2 row on 15891 owned by pid 100 is followed by the pair of state-5 rows for
            // the same loopback connection, one seen from each end.
            var rows = new List<WindowsRpcOwnership.Row> { Row(2, loopback, 15891, 0, 0, 100), Row(5, loopback, 15891, loopback, 50000, 100), Row(5, loopback, 50000, loopback, 15891, 200) };
            Assert.True(WindowsRpcOwnership.HasOwnedProbe(rows.ToArray(), 100, 200, 15891, 50000));
            // Both ends must match: the client row owned by 200 does not satisfy pid 201.
            Assert.False(WindowsRpcOwnership.HasOwnedProbe(rows.ToArray(), 100, 201, 15891, 50000));
            // A second state-2 row on port 15891, held by pid 300 on address 0, makes the probe
            // fail even though the original rows are unchanged.
            rows.Add(Row(2, 0, 15891, 0, 0, 300));
            Assert.False(WindowsRpcOwnership.HasOwnedProbe(rows.ToArray(), 100, 200, 15891, 50000));
        }

        [Fact]
        public void HelperRefusesRequestsOutsideItsFolder() {
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try {
                // Two request files are tried: one with a 32-character name in an unrelated
                // folder, and one named request.json under the helper's folder layout in a
                // temporary root. Both return 1 and leave no result file.
                foreach (string file in new[] { Path.Combine(root, "other", new string('a', 32) + ".json"), Path.Combine(root, "EngineeringPersonalVPN", "requests", "request.json") }) {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllText(file, "{\"operation\":\"stop\",\"ownerSid\":\"S-1-5-21-1-2-3-1001\"}");
                    Assert.Equal(1, PrivilegedBridge.Execute(file));
                    Assert.False(File.Exists(file + ".result"));
                }
                // An empty root reports the runtime as missing, before any hashing.
                Assert.Equal("RUNTIME_MISSING", Assert.Throws<VpnError>(() => RuntimePolicy.Verify(root)).Code);
                Directory.CreateDirectory(Path.Combine(root, "easytier"));
                // Writes the same text to every file name listed in Hashes, so every file is
                // present but every hash differs.
                foreach (string name in RuntimePolicy.Hashes.Keys) File.WriteAllText(Path.Combine(root, "easytier", name), "changed");
                Assert.Equal("RUNTIME_MISMATCH", Assert.Throws<VpnError>(() => RuntimePolicy.Verify(root)).Code);
            } finally { Directory.Delete(root, true); }
        }

        static Exception Complete(int exit, string json) {
            // Record.Exception returns null on success, so each check reads as no exception or as
            // the exact type thrown.
            return Record.Exception(() => WindowsPermissionFacts.CompleteResult(exit, Protocol.Json.Deserialize<Dictionary<string, object>>(json)));
        }
        static string Evidence(Exception e) { return Assert.IsType<WindowsPermissionFailure>(e).Fact.Evidence; }

        [Fact]
        public void HelperResultIsTrustedOnlyInItsExactForm() {
            // Only exit 0 together with exactly ok true is accepted.
            Assert.Null(Complete(0, "{\"ok\":true}"));
            // A known error code with exit 1 is rethrown as a VpnError with that code.
            Assert.Equal("RUNTIME_MISMATCH", Assert.IsType<VpnError>(Complete(1, "{\"ok\":false,\"error\":\"RUNTIME_MISMATCH\"}")).Code);
            // A permission block at the execute stage, with win32 evidence and native error 1260,
            // is classified as blocked by policy.
            var blocked = Assert.IsType<WindowsPermissionFailure>(Complete(1, "{\"ok\":false,\"error\":\"X\",\"permission\":{\"stage\":\"helper_execute\",\"evidence\":\"win32\",\"nativeError\":1260}}"));
            Assert.Equal(WindowsPermissionOutcome.PolicyBlocked, blocked.Fact.Outcome);
            // An unrecognised error, exit 1 paired with ok true, or an extra key all become
            // execution_unconfirmed, never success.
            Assert.Equal("execution_unconfirmed", Evidence(Complete(1, "{\"ok\":false,\"error\":\"NETWORK_OPERATION_FAILED\"}")));
            Assert.Equal("execution_unconfirmed", Evidence(Complete(1, "{\"ok\":true}")));
            Assert.Equal("execution_unconfirmed", Evidence(Complete(0, "{\"ok\":true,\"extra\":1}")));
            // Parse returns null for a missing field, the wrong stage for the evidence, evidence
            // that does not fit a native error, an extra key, or an unknown stage.
            foreach (string rejected in new[] { "{\"stage\":\"helper_execute\"}", "{\"stage\":\"helper_execute\",\"evidence\":\"win32\"}", "{\"stage\":\"helper_result\",\"evidence\":\"win32\",\"nativeError\":5}",
                    "{\"stage\":\"helper_execute\",\"evidence\":\"administrator_required\",\"nativeError\":5}", "{\"stage\":\"helper_execute\",\"evidence\":\"win32\",\"nativeError\":5,\"x\":1}", "{\"stage\":\"elsewhere\",\"evidence\":\"launch_failed\"}" })
                Assert.Null(WindowsPermissionFacts.Parse(Protocol.Json.DeserializeObject(rejected), false));
            // An owner-prompt launch failure is not accepted even with the second argument set to
            // true.
            Assert.Null(WindowsPermissionFacts.Parse(Protocol.Json.DeserializeObject("{\"stage\":\"owner_prompt\",\"evidence\":\"launch_failed\"}"), true));
        }

        [Fact]
        public void PermissionGuidanceNamesTheLastFailure() {
            // Native error 1223 from the prompt is reported as a cancelled consent; 1260 on the
            // next line as a policy block.
            Assert.Equal("WINDOWS_UAC_CANCELLED", Assert.Throws<WindowsPermissionFailure>(() => WindowsPermissionFacts.OwnerPrompt<Process>(() => throw new Win32Exception(1223))).Message);
            var policy = Assert.Throws<WindowsPermissionFailure>(() => WindowsPermissionFacts.OwnerPrompt<Process>(() => throw new Win32Exception(1260)));
            Assert.Equal("WINDOWS_POLICY_BLOCKED", policy.Message);
            // The test expects the host it runs on to report that the Windows consent entry is
            // unsupported.
            Assert.StartsWith("当前环境不支持 Windows 授权入口", WindowsPermissionGuidance.Recheck(WindowsPermissionProbe.ReadCurrent));
            string described = WindowsPermissionGuidance.Describe(policy);
            // The description carries the stage and the native code.
            Assert.Contains("（阶段：Windows 授权；代码 1260）", described);
            string recheck = WindowsPermissionGuidance.Recheck(() => new WindowsPermissionContext(true, false));
            Assert.StartsWith("当前窗口以普通权限运行", recheck);
            // The recheck text includes the description of the last failure raised, so
            // OwnerPrompt's failure is remembered between calls.
            Assert.Contains(" 上次权限结果：" + described, recheck);
        }
    }
}
