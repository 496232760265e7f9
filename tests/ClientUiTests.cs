/*
 * Exercises the client window's non-visual logic through stubbed delegates and literal inputs. The
 * areas covered are update-manifest parsing and deferral, the close and exit confirmation flow,
 * the unsaved-text guard, traffic-counter accumulation, status-title selection, and the
 * single-instance lease with its show-request reader. Each test asserts on returned values, on
 * thrown refusal codes, or on how many times a stub was called.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Engineering.ClientUi;
using Engineering.PersonalVpn;
using Xunit;

namespace Engineering.Tests {
    public class ClientUiTests {
        /// <summary>
        /// Builds one manifest entry as JSON by concatenation. The defaults describe a windows
        /// personal-vpn package whose file name embeds the version and whose sha256 is always 64
        /// 'a' characters, so each test can change one field at a time.
        /// </summary>
        static string Row(string version, string file = null, long bytes = 1000, string platform = "windows", string kind = "personal-vpn") {
            return "{\"kind\":\"" + kind + "\",\"platform\":\"" + platform + "\",\"version\":\"" + version + "\",\"file\":\"" + (file ?? "EngineeringPersonalVPN-windows-" + version + ".zip") + "\",\"sha256\":\"" + new string('a', 64) + "\",\"bytes\":" + bytes + "}";
        }
        /// <summary>
        /// Wraps the rows in a files array and parses them against installed version 1.0.18. Only
        /// rows above that version can yield an offer.
        /// </summary>
        static UpdateOffer Parse(params string[] rows) { return UpdateOffer.Parse("{\"files\":[" + string.Join(",", rows) + "]}", "1.0.18"); }
        /// <summary>
        /// UpdateOffer reports a refusal as the FormatException message, so this helper returns
        /// that message as the refusal code.
        /// </summary>
        static string Refused(params string[] rows) { return Assert.Throws<FormatException>(() => Parse(rows)).Message; }

        [Fact]
        public void UpdateManifestOffersOnlyOneValidNewerPackage() {
            // The older macOS row is ignored and the offer comes from the single windows row.
            var offer = Parse(Row("1.0.9", platform: "macos"), Row("1.0.19"));
            Assert.Equal("1.0.19", offer.Version);
            Assert.Equal("https://updates.example/downloads/EngineeringPersonalVPN-windows-1.0.19.zip", offer.DownloadUrl);
            // A row equal to the installed version gives no offer and no error.
            Assert.Null(Parse(Row("1.0.18")));
            // Two newer rows for the same platform are refused outright; the higher one is not
            // chosen.
            Assert.Equal("UPDATE_DUPLICATE_PLATFORM", Refused(Row("1.0.19"), Row("1.0.20")));
            // The file name must carry the row's own version, so a 1.0.20 file listed under 1.0.19
            // is refused.
            Assert.Equal("UPDATE_PACKAGE", Refused(Row("1.0.19", "EngineeringPersonalVPN-windows-1.0.20.zip")));
            // Size must be positive; the next line shows the upper bound is 220 MiB, because
            // 230686721 bytes, one over, is refused.
            Assert.Equal("UPDATE_PACKAGE_SIZE", Refused(Row("1.0.19", bytes: 0)));
            Assert.Equal("UPDATE_PACKAGE_SIZE", Refused(Row("1.0.19", bytes: 220L * 1024 * 1024 + 1)));
            // A row of kind employee produces its own refusal code instead of an offer.
            Assert.Equal("UPDATE_EMPLOYEE_MISSING", Refused(Row("1.0.19", kind: "employee")));
            // Comparison is numeric per component: 10 beats 9 although "1.10.0" sorts before
            // "1.9.0" as text.
            Assert.True(UpdateOffer.Compare("1.10.0", "1.9.0") > 0);
            // Times are epoch milliseconds; hour is 3,600,000 ms.
            const long now = 1000000000000L, hour = 3600000L;
            // With the fourth argument held at now, a third argument 11 hours ahead counts as
            // deferred. The next lines show a different key, 13 hours ahead, or equality with now
            // do not.
            Assert.True(UpdateOffer.Deferred(offer, offer.Key, now + 11 * hour, now));
            Assert.False(UpdateOffer.Deferred(offer, "1.0.19:other", now + 11 * hour, now));
            Assert.False(UpdateOffer.Deferred(offer, offer.Key, now + 13 * hour, now));
            Assert.False(UpdateOffer.Deferred(offer, offer.Key, now, now));
        }

        [Fact]
        public async Task CloseFlowHidesOrExitsOnlyOnConfirmation() {
            int hides = 0, closes = 0, exits = 0;
            bool blocked = false, answer = false;
            TaskCompletionSource<bool> pending = null;
            // The stubs count hides, closes and exit prompts; the prompt answers from pending when
            // set, otherwise from answer.
            var flow = new CloseFlow(() => blocked, () => hides++, () => closes++, () => { exits++; return pending != null ? pending.Task : Task.FromResult(answer); });
            // Hide goes straight to the hide callback without any prompt.
            await flow.Request(CloseChoice.Hide);
            Assert.Equal(1, hides);
            blocked = true;
            // While the blocked predicate is true, Exit returns without prompting.
            await flow.Request(CloseChoice.Exit);
            Assert.Equal(0, exits);
            blocked = false;
            // Two declined prompts run the prompt twice and never close.
            await flow.Request(CloseChoice.Exit);
            await flow.Request(CloseChoice.Exit);
            Assert.Equal(new[] { 2, 0 }, new[] { exits, closes });
            pending = new TaskCompletionSource<bool>();
            // The first request is left waiting on an unresolved prompt; the second, awaited
            // immediately, returns without a new prompt, so the count stays at 3.
            var first = flow.Request(CloseChoice.Exit);
            await flow.Request(CloseChoice.Exit);
            Assert.Equal(3, exits);
            // Across the confirmed request and the one after it, close runs exactly once and no
            // further prompt appears.
            pending.SetResult(true);
            await first;
            await flow.Request(CloseChoice.Exit);
            Assert.Equal(new[] { 3, 1 }, new[] { exits, closes });
            Assert.True(flow.ExitConfirmed);
        }

        [Fact]
        public void UnsavedGuardAsksOnlyForRealChanges() {
            string text = "draft";
            var choice = UnsavedChoice.Cancel;
            int saves = 0, asked = 0;
            // The text present at construction is the baseline; the stub counts questions and
            // saves.
            var guard = new UnsavedCloseGuard(() => text, () => { asked++; return choice; }, () => saves++);
            // Unchanged text needs no question. The first flag alone refuses without asking, while
            // all three flags set allow closing.
            Assert.True(guard.MayClose(false, false, false));
            Assert.True(guard.MayClose(true, true, true));
            Assert.False(guard.MayClose(true, false, false));
            Assert.Equal(0, asked);
            text = "edited";
            choice = UnsavedChoice.Discard;
            // Edited text triggers a question, and Discard lets the window close.
            Assert.True(guard.MayClose(false, false, false));
            choice = UnsavedChoice.Save;
            // Save calls the save stub once but still refuses this close.
            Assert.False(guard.MayClose(false, false, false));
            Assert.Equal(1, saves);
            text = "draft";
            // With the second flag set, the guard asks even though the text equals the baseline
            // again. Although the choice is still Save, it refuses without saving, leaving asked
            // at 3 and saves at 1.
            Assert.False(guard.MayClose(false, true, false));
            Assert.Equal(new[] { 3, 1 }, new[] { asked, saves });
        }

        static TrafficSample Sample(string identity, long rx, long tx, long at) { return new TrafficSample { Identity = identity, Address = "10.144.144.20", Rx = rx, Tx = tx, AtMs = at }; }
        /// <summary>
        /// Flattens a reading into seven numbers: available, rate available, totals, rates
        /// truncated to whole bytes per second, and elapsed milliseconds.
        /// </summary>
        static long[] Figures(TrafficReading r) { return new[] { r.Available ? 1L : 0L, r.RateAvailable ? 1L : 0L, r.Rx, r.Tx, (long)r.RxRate, (long)r.TxRate, r.ElapsedMs }; }

        [Fact]
        public void TrafficTotalsFollowOneServiceAndAdapter() {
            var traffic = new TrafficAccumulator();
            // The first sample only sets a baseline: totals, rates and elapsed all stay zero.
            var first = traffic.Accept(Sample("7:nic", 100, 50, 1000));
            Assert.Equal(new long[] { 1, 0, 0, 0, 0, 0, 0 }, Figures(first));
            Assert.Equal("10.144.144.20", first.Address);
            // Deltas of 2048 and 1024 bytes over 1000 ms give rates of 2048 and 1024 bytes per
            // second.
            Assert.Equal(new long[] { 1, 1, 2048, 1024, 2048, 1024, 1000 }, Figures(traffic.Accept(Sample("7:nic", 2148, 1074, 2000))));
            // Counters below the previous sample keep the totals and drop the rate, and the low
            // values become the new baseline. The next step adds 1034-10=1024 and 522-10=512, with
            // elapsed 9000-1000=8000, yet still reports no rate.
            Assert.Equal(new long[] { 1, 0, 2048, 1024, 0, 0, 2000 }, Figures(traffic.Accept(Sample("7:nic", 10, 10, 3000))));
            Assert.Equal(new long[] { 1, 0, 3072, 1536, 0, 0, 8000 }, Figures(traffic.Accept(Sample("7:nic", 1034, 522, 9000))));
            // A different identity restarts totals and elapsed from zero.
            Assert.Equal(new long[] { 1, 0, 0, 0, 0, 0, 0 }, Figures(traffic.Accept(Sample("8:nic", 5, 5, 10000))));
            // A negative counter makes the whole reading unavailable.
            Assert.Equal(new long[] { 0, 0, 0, 0, 0, 0, 0 }, Figures(traffic.Accept(Sample("8:nic", -1, 5, 11000))));
            // After an unavailable reading, the next valid sample is again only a baseline, so
            // totals stay zero.
            Assert.Equal(new long[] { 1, 0, 0, 0, 0, 0, 0 }, Figures(traffic.Accept(Sample("8:nic", 900, 900, 12000))));
            // Sizes step by 1024 with one decimal: 1536 gives 1.5 KB and 2147483648 gives 2.0 GB.
            // A negative size gives the placeholder text.
            Assert.Equal(new[] { "500 B", "1.5 KB", "2.0 GB", "暂无数据" }, new[] { TrafficAccumulator.Bytes(500), TrafficAccumulator.Bytes(1536), TrafficAccumulator.Bytes(2147483648), TrafficAccumulator.Bytes(-1) });
        }

        [Fact]
        public void StatusTitlesFollowTheDocumentedOrder() {
            // Present maps a free-text detail line to a short title; null falls back to a generic
            // title.
            Func<string, string> title = detail => PersonalVpnVisual.Present(detail).Title;
            Assert.Equal("已连接", title("个人 VPN 已连接，授权与可信业务主机数据路径已核对。"));
            Assert.Equal("业务路径待确认", title(LoginForm.HostPathPendingText));
            Assert.Equal("正在处理", title("正在确认旧设备已经断开…（未确认）"));
            Assert.Equal("需要处理", title("VPN 密码已重设，但退出失败。"));
            Assert.Equal("请重新登录", title("VPN 密码已重设，请用新 VPN 密码主动登录。业务密码未变。"));
            Assert.Equal("未连接", title(PersonalVpnVisual.InitialDetail));
            Assert.Equal("请查看连接提示", title(null));
        }

        [Fact]
        public async Task OneWindowPerSessionAnswersOnlyAShowRequest() {
            // A fresh GUID keeps each run's lease name unique, and the Local\ prefix places it in
            // the session namespace of Windows object names.
            string name = "Local\\EngineeringPersonalVPN-test-" + Guid.NewGuid().ToString("N");
            using (var first = new ClientInstanceLease(name)) {
                Assert.True(first.Owned);
                // A second lease on the same name, taken while the first is held, does not own it.
                using (var second = new ClientInstanceLease(name)) Assert.False(second.Owned);
            }
            // ReadShow reads from the given stream and allows 1000 ms.
            Func<string, Task<bool>> read = text => ClientInstance.ReadShow(new MemoryStream(Encoding.ASCII.GetBytes(text)), 1000);
            Assert.True(await read("SHOW\n"));
            // Only the exact line SHOW plus newline is accepted; a wrong letter or a missing
            // newline gives false.
            Assert.False(await read("SHOX\n"));
            Assert.False(await read("SHO"));
            // The writer end stays open, so the read sees no end of stream. It returns false when
            // the 200 ms budget runs out.
            using (var silent = new AnonymousPipeServerStream(PipeDirection.In))
            using (var writer = new AnonymousPipeClientStream(PipeDirection.Out, silent.ClientSafePipeHandle))
                Assert.False(await ClientInstance.ReadShow(silent, 200));
        }
    }
}
