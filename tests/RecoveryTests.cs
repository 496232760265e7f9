/*
 * Tests the recovery logic: probe decisions with their bounds on failures and attempts, the health
 * wait on a fake clock, password-recovery input checks and step order, the connect transaction's
 * cleanup on failure, and the failure-code policies. Stubs record calls so that both order and
 * count can be asserted.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Engineering.PersonalVpn;
using Xunit;

namespace Engineering.Tests {
    public class RecoveryTests {
        /// <summary>
        /// Fixes the clock at 100000 ms, compares generation with current generation 1, and passes
        /// the counters through.
        /// </summary>
        static TunnelRecovery.Decision After(int probe, int failures = 0, int attempts = 0, bool busy = false, long next = 0, int generation = 1) {
            return TunnelRecovery.AfterProbe(probe, 100000, true, busy, generation, 1, failures, attempts, next);
        }

        [Fact]
        public void ProbeDecisionsKeepRecoveryBounded() {
            // A healthy probe resets failures, attempts and the next-attempt time to zero.
            var healthy = After(TunnelRecovery.ProbeOk, 2, 3, next: 999);
            Assert.Equal(new long[] { TunnelRecovery.ActionHealthy, 0, 0, 0 }, new long[] { healthy.Action, healthy.ConsecutiveFailures, healthy.Attempts, healthy.NextAttemptAtMs });
            // An unauthorized probe gives up at once with a trust fault, with no retry.
            var trust = After(TunnelRecovery.ProbeUnauthorized);
            Assert.Equal(TunnelRecovery.ActionGiveUp, trust.Action);
            Assert.Equal(TunnelRecovery.FaultTrust, trust.Fault);
            // Unreachability is held for the first two failures. The third rebuilds with attempts
            // 1 and next attempt 100000+5000=105000.
            Assert.Equal(TunnelRecovery.ActionHold, After(TunnelRecovery.ProbeUnreachable, 0).Action);
            Assert.Equal(TunnelRecovery.ActionHold, After(TunnelRecovery.ProbeUnreachable, 1).Action);
            var third = After(TunnelRecovery.ProbeUnreachable, 2);
            Assert.Equal(TunnelRecovery.ActionRebuild, third.Action);
            Assert.Equal(1, third.Attempts);
            Assert.Equal(105000, third.NextAttemptAtMs);
            // A stopped tunnel rebuilds at once, unless busy or before the next allowed time
            // (100001 > 100000).
            Assert.Equal(TunnelRecovery.ActionRebuild, After(TunnelRecovery.ProbeNotRunning).Action);
            Assert.Equal(TunnelRecovery.ActionHold, After(TunnelRecovery.ProbeNotRunning, busy: true).Action);
            Assert.Equal(TunnelRecovery.ActionHold, After(TunnelRecovery.ProbeNotRunning, attempts: 1, next: 100001).Action);
            // Five attempts already made means giving up instead of rebuilding again.
            Assert.Equal(TunnelRecovery.ActionGiveUp, After(TunnelRecovery.ProbeNotRunning, attempts: 5).Action);
            // A generation other than the current one is skipped and leaves the counters
            // untouched.
            var stale = After(TunnelRecovery.ProbeNotRunning, 2, 3, generation: 0);
            Assert.Equal(TunnelRecovery.ActionSkip, stale.Action);
            Assert.Equal(2, stale.ConsecutiveFailures);
            // With the local-tunnel flag set, unreachability only holds with a host fault.
            // Failures rise from 4 to 5, while attempts and next time stay at 2 and 7, with no
            // rebuild.
            var held = TunnelRecovery.AfterProbeWithLocalTunnel(TunnelRecovery.ProbeUnreachable, true, 100000, true, false, 1, 1, 4, 2, 7);
            Assert.Equal(new long[] { TunnelRecovery.ActionHold, TunnelRecovery.FaultHost, 5, 2, 7 }, new long[] { held.Action, held.Fault, held.ConsecutiveFailures, held.Attempts, held.NextAttemptAtMs });
        }

        sealed class Clock {
            internal long Now;
            internal readonly TunnelHealthWait.Env Env = new TunnelHealthWait.Env();
            /// <summary>
            /// Delay advances Now by the requested time and completes at once, so budgets are
            /// measured without real waiting.
            /// </summary>
            internal Clock() { Env.NowMs = () => Now; Env.Delay = (ms, token) => { Now += ms; return Task.FromResult(0); }; }
        }

        /// <summary>
        /// Each delegate gets its 1-based call number. The budgets are 15000 ms for the session,
        /// 60000 ms overall and 600 ms per step.
        /// </summary>
        static Task<TunnelHealthWait.Outcome> Wait(Clock clock, Func<int, bool> healthy, Func<int, bool> session, List<string> progress = null) {
            int h = 0, s = 0;
            return TunnelHealthWait.Await(() => Task.FromResult(healthy(++h)), () => Task.FromResult(session(++s)),
                progress == null ? (Action<string>)null : progress.Add, "等待地址", 15000, 60000, 600, default(System.Threading.CancellationToken), clock.Env);
        }

        [Fact]
        public async Task HealthWaitEndsWithinItsBudgets() {
            Assert.True((await Wait(new Clock(), n => true, n => false)).Healthy);
            var noSession = new Clock();
            var core = await Wait(noSession, n => false, n => false);
            Assert.False(core.Healthy);
            Assert.Equal("NETWORK_CORE_NOT_CONNECTED", core.Failure);
            // With no session, the wait fails after 15000 ms, overshooting by at most one 600 ms
            // step.
            Assert.InRange(noSession.Now, 15000, 15600);
            var progress = new List<string>();
            var pending = new Clock();
            var address = await Wait(pending, n => false, n => true, progress);
            Assert.Equal("PRIVATE_ADDRESS_PENDING", address.Failure);
            Assert.InRange(pending.Now, 60000, 60600);
            // 60000 / 600 = 100 steps, each reporting the same progress text.
            Assert.Equal(100, progress.Count);
            Assert.All(progress, text => Assert.Equal("等待地址", text));
            int sessions = 0;
            // Health needs three checks, yet the session is read only twice, and its later false
            // reading does not end the wait.
            var dropped = await Wait(new Clock(), n => n == 3, n => { sessions = n; return n == 1; });
            Assert.True(dropped.Healthy);
            Assert.Equal(2, sessions);
        }

        [Fact]
        public void RecoveryInputsAreCheckedOneRuleAtATime() {
            // The code is 32 characters and the password is exactly 12, the smallest accepted
            // length.
            string code = new string('a', 32), password = "abcdefghijkl";
            Assert.Null(PasswordRecovery.Validate("zhang.san", code, password, password));
            Assert.Equal("VPN 账号格式不正确。", PasswordRecovery.Validate("Zhang San", code, password, password));
            // Each rule is checked on its own: one extra character in the code trips only the code
            // message.
            Assert.StartsWith("请输入管理员刚签发的完整恢复码", PasswordRecovery.Validate("zhang.san", code + "0", password, password));
            Assert.StartsWith("新的 VPN 密码须为 12 至 128 位", PasswordRecovery.Validate("zhang.san", code, "short", "short"));
            Assert.Equal("两次新的 VPN 密码不一致。", PasswordRecovery.Validate("zhang.san", code, password, password + "x"));
        }

        static Task Recover(List<string> steps, string savedUser, Dictionary<string, object> reply) {
            var saved = new Dictionary<string, object> { { "username", savedUser } };
            return PasswordRecovery.Execute("zhang.san", "code", "new-password", () => saved,
                value => steps.Add("save " + Protocol.Flag(value, "logoutPending")), () => steps.Add("clear"), () => steps.Add("pause"),
                () => { steps.Add("stop"); return Task.FromResult(0); },
                body => { steps.Add("post " + body["username"] + " " + body["code"] + " " + body["newPassword"]); return Task.FromResult(reply); });
        }

        [Fact]
        public async Task RecoveryStopsTheOldGrantBeforeAnythingIsCleared() {
            var steps = new List<string>();
            await Recover(steps, "zhang.san", new Dictionary<string, object> { { "ok", true } });
            // The order is fixed: pause, save with logoutPending true, stop the old grant, post,
            // and clear only last.
            Assert.Equal(new[] { "pause", "save True", "stop", "post zhang.san code new-password", "clear" }, steps);
            steps.Clear();
            // A different saved account is refused before any step runs.
            Assert.Equal("LOCAL_OTHER_ACCOUNT", (await Assert.ThrowsAsync<VpnError>(() => Recover(steps, "li.si", new Dictionary<string, object> { { "ok", true } }))).Code);
            Assert.Empty(steps);
            // An empty reply, or ok with an extra credential or refreshToken, is treated as
            // unknown and leaves local data uncleared.
            foreach (var reply in new[] { new Dictionary<string, object>(), new Dictionary<string, object> { { "ok", true }, { "credential", "x" } }, new Dictionary<string, object> { { "ok", true }, { "refreshToken", "x" } } }) {
                steps.Clear();
                Assert.Equal("RECOVERY_RESULT_UNKNOWN", (await Assert.ThrowsAsync<VpnError>(() => Recover(steps, "zhang.san", reply))).Code);
                Assert.DoesNotContain("clear", steps);
            }
        }

        static async Task<int> Transaction(Func<Task> connect, TunnelHealthWait.Outcome outcome, Func<Task> stop = null) {
            int stops = 0;
            await PrivilegedConnectTransaction.Execute(connect, () => Task.FromResult(outcome), () => { stops++; return stop == null ? Task.FromResult(0) : stop(); });
            return stops;
        }

        [Fact]
        public async Task ConnectTransactionStopsWhatItCouldNotConfirm() {
            Func<Task> connected = () => Task.FromResult(0);
            // A healthy outcome never calls stop.
            Assert.Equal(0, await Transaction(connected, new TunnelHealthWait.Outcome { Healthy = true }));
            int stops = 0;
            Func<Task> count = () => { stops++; return Task.FromResult(0); };
            Assert.Equal("PRIVATE_ADDRESS_NOT_READY", (await Assert.ThrowsAsync<VpnError>(() => Transaction(connected, new TunnelHealthWait.Outcome { Failure = "PRIVATE_ADDRESS_PENDING" }, count))).Code);
            Assert.Equal("VPN_HEALTH_UNCONFIRMED", (await Assert.ThrowsAsync<VpnError>(() => Transaction(connected, new TunnelHealthWait.Outcome { Failure = "NETWORK_CORE_NOT_CONNECTED" }, count))).Code);
            // Each unhealthy outcome called stop once, giving 2.
            Assert.Equal(2, stops);
            Assert.Equal("LOCAL_QUERY_TIMEOUT", (await Assert.ThrowsAsync<VpnError>(() => Transaction(() => throw new VpnError("LOCAL_QUERY_TIMEOUT"), null, count))).Code);
            Assert.Equal("LOCAL_QUERY_FAILED", (await Assert.ThrowsAsync<ReadOnlyQueryException>(() => Transaction(() => throw new ReadOnlyQueryException("LOCAL_QUERY_FAILED"), null, count))).Code);
            // When connect itself throws, the same exception propagates and stop is not called, so
            // the count stays at 2.
            Assert.Equal(2, stops);
            // A failing stop replaces the original code with cleanup-unconfirmed.
            Assert.Equal("NETWORK_CLEANUP_UNCONFIRMED", (await Assert.ThrowsAsync<VpnError>(() => Transaction(() => throw new VpnError("RUNTIME_MISSING"), null, () => throw new InvalidOperationException()))).Code);
        }

        [Fact]
        public void FailurePoliciesSortTheCodes() {
            var intent = new ReconnectIntent();
            intent.GrantSaved();
            // After a saved grant, a health failure with true allows a reconnect; an invalid
            // session does not.
            Assert.True(intent.Failure("VPN_HEALTH_UNCONFIRMED", true));
            Assert.False(intent.Failure("SESSION_INVALID", true));
            intent.GrantSaved();
            // A fresh grant with false as the second argument does not allow a reconnect.
            Assert.False(intent.Failure("VPN_HEALTH_UNCONFIRMED", false));
            Assert.True(ConnectFailurePolicy.PauseAfterAttempt("PRIVATE_ADDRESS_NOT_READY"));
            Assert.True(ConnectFailurePolicy.PauseAfterAttempt("NETWORK_CLEANUP_UNCONFIRMED"));
            Assert.False(ConnectFailurePolicy.PauseAfterAttempt("AUTH_UNREACHABLE"));
            Assert.True(ConnectFailurePolicy.CleanupUnconfirmed("NETWORK_CLEANUP_UNCONFIRMED"));
            // The output limit counts as an unconfirmed local query, while the health code does
            // not.
            Assert.True(LocalQueryFaultPolicy.IsUnconfirmed("LOCAL_QUERY_OUTPUT_LIMIT"));
            Assert.False(LocalQueryFaultPolicy.IsUnconfirmed("VPN_HEALTH_UNCONFIRMED"));
            Assert.True(LocalQueryFaultPolicy.MustSuspend("LOCAL_QUERY_CLEANUP_UNCONFIRMED"));
            Assert.False(LocalQueryFaultPolicy.MustSuspend("LOCAL_QUERY_TIMEOUT"));
        }
    }
}
