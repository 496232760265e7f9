/*
 * Signs a user in to a personal VPN, saves the returned grant, starts a tunnel and keeps checking
 * a pinned business host through it from a Windows Forms window. Login, Resume and probe-driven
 * rebuilds each capture a generation number and a cancellation token. AdvanceRecoveryGeneration
 * bumps both, and RequireRecovery after every await aborts work that a logout, network change or
 * newer attempt has replaced. A one-minute timer retries Resume, and a probe timer runs ProbeTick,
 * which lets TunnelRecovery decide whether to hold, rebuild, keep watching or give up. Failures
 * from all of these paths go to RecoveryFailed, which decides whether the tunnel is stopped and
 * whether automatic recovery stays enabled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace Engineering.PersonalVpn {
    internal sealed class LoginForm : Form {
        /// <summary>
        /// Millisecond budget that AwaitHealthy passes to TunnelHealthWait for the peer session to
        /// appear.
        /// </summary>
        internal const int PeerSessionBudgetMs = 15000;
        /// <summary>
        /// Millisecond budget that AwaitHealthy passes to TunnelHealthWait for the private address.
        /// </summary>
        internal const int PrivateAddressBudgetMs = 60000;
        /// <summary>
        /// Status shown when the tunnel is kept but the business host has not answered yet. Login,
        /// RecoveryResume and HoldExistingTunnelForHost all show this same text for that state.
        /// </summary>
        internal const string HostPathPendingText = "私人网络会话仍在，但业务主机响应尚未确认；"
                                                  + "已保留当前隧道并继续检查，不因这次探测超时请求管理员授权。";
        private readonly VpnUpdates
            releaseUpdates;

        private readonly ReconnectIntent
            intent;

        private readonly AccountApi
            api;

        private readonly SecureAccountStore
            store;

        private readonly Tunnel
            tunnel;

        private readonly TextBox
            username,
            password;

        private readonly Label
            status;

        private readonly Button
            connect,
            disconnect,
            recovery;

        private readonly Label
            permissionStatus;

        private readonly Button
            permissionRecheck;

        private readonly Timer
            timer;

        /// <summary>
        /// busy is changed through Busy, which also enables or disables the input controls.
        /// connected becomes true only after the business host has been reached through the tunnel.
        /// </summary>
        private bool
            busy,
            connected;

        private ClientUi.ClientTray
            clientTray;

        /// <summary>
        /// Written by AwaitHealthy with the failure text from the last health wait. It is empty
        /// when that wait reported no failure.
        /// </summary>
        internal string
            healthFailure = "";

        private readonly Timer
            probeTimer;

        /// <summary>
        /// Replaced, cancelled and disposed by each AdvanceRecoveryGeneration call, so every token
        /// captured earlier becomes cancelled.
        /// </summary>
        private CancellationTokenSource
            recoveryCancellation = new CancellationTokenSource();

        /// <summary>
        /// probeFailures and probeAttempts are stored back from TunnelRecovery decisions and
        /// ReserveAutomaticRecovery. probeAttempts is compared with TunnelRecovery.MaxAttempts, and
        /// ResetRecoveryBudget zeroes both.
        /// </summary>
        private int
            probeGeneration,
            probeFailures,
            probeAttempts;

        /// <summary>
        /// A RecoveryNow millisecond value. ReserveAutomaticRecovery refuses another attempt before
        /// this time.
        /// </summary>
        private long
            probeNextAttemptAt;

        /// <summary>
        /// automaticRecoverySuspended keeps the timers from restarting until ResetRecoveryBudget
        /// clears it. networkChangePending remembers an address change seen while another operation
        /// ran. hostPathPending means the tunnel is kept up while the host is still unconfirmed.
        /// </summary>
        private bool
            probeBusy,
            recoveryInProgress,
            automaticRecoverySuspended,
            networkChangePending,
            hostPathPending;

        /// <summary>
        /// Filled by LoadBusinessEndpoint. businessInputError is empty after a successful read and
        /// holds a BUSINESS_INPUT_ code otherwise.
        /// </summary>
        private string
            businessHost = "",
            businessPinnedSha = "",
            businessInputError = "";

        private int
            businessPort;

        internal LoginForm(string pipeName) {
            intent = new ReconnectIntent();
            api = new AccountApi();
            store = new SecureAccountStore();
            tunnel = new Tunnel();
            username = new TextBox();
            password = new TextBox();
            status = new Label();
            connect = new Button();
            disconnect = new Button();
            recovery = new Button();
            permissionStatus = new Label();
            permissionRecheck = new Button();
            timer = new Timer();
            busy = false;
            connected = false;
            healthFailure = "";
            probeTimer = new Timer();

            Text = "工程协同 · 个人 VPN";
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // The dashboard gets delegates instead of values, so it can read connected,
            // hostPathPending and the combined busy state at any later time. The last delegate
            // asks the tray to hide the window.
            VpnDashboardVisual.Build(this, username, password, status, connect, disconnect, recovery,
                    permissionStatus, permissionRecheck, delegate { return connected; },
                    delegate { return hostPathPending; }, delegate { return busy || recoveryInProgress || probeBusy; }, delegate { if (clientTray != null) {
                            clientTray.Request(ClientUi.CloseChoice.Hide);
                        }}) ;
            connect.Click += async delegate {
                await Login();
            };
            disconnect.Click += async delegate {
                // The bool result is discarded here. The tray's exit path calls the same Logout
                // and uses the result.
                _ = await Logout();
            };
            recovery.Click += delegate {
                Recover();
            };
            permissionRecheck.Click += delegate {
                CheckPermission();
            };
            AcceptButton = connect;
            // Updates may proceed only while no operation is busy and no dialog owned by this form
            // is open.
            releaseUpdates = new VpnUpdates(this, delegate { return !busy && OwnedForms.Length == 0; });
            var menu = new ContextMenuStrip();
            menu.Items.Add("检查更新", null, delegate { releaseUpdates.Check(true); });
            ContextMenuStrip = menu;
            // The Resume timer is not started here. StartRecoveryTimers starts it once a
            // connection is confirmed or held.
            timer.Interval = 60000;
            // Must run before Shown fires, because it loads the business endpoint and wires the
            // probe timer that Resume relies on.
            InitializeRecovery();
            timer.Tick += async delegate {
                // Each guard keeps the timed Resume from overlapping another operation, and from
                // reconnecting after a logout or a suspension.
                if (!busy && !probeBusy && !recoveryInProgress && !automaticRecoverySuspended && intent.Requested) {
                    await Resume();
                }
            };
            // On first show, a saved grant is resumed unless an earlier logout was never
            // confirmed. Any exception that reaches the catch leaves the user with the re-login
            // message.
            Shown += async delegate {
                try {
                    Dictionary<string, object>
                        saved = store.Load();
                    if (saved != null) {
                        username.Text = Protocol.Str(saved, "username");
                        // A prior settle is uncertain, or user logout is still unconfirmed.
                        if (Protocol.Flag(saved, "logoutPending")) {
                            status.Text = "上次退出尚未确认，请先重试断开；不会自动连接。";
                        } else {
                            // Rehydrating a local VPN grant is not itself a network action.
                            intent.GrantSaved();
                            await Resume();
                        }
                    }
                } catch {
                    status.Text = "本地授权无法读取，请重新登录。";
                }
            };
            // The address-change event fires off the UI thread, so QueueNetworkChange marshals the
            // work onto the form.
            NetworkChange.NetworkAddressChanged += delegate {
                QueueNetworkChange();
            };
            // The tray gets a busy predicate, the Logout task for a full exit and a setter for the
            // status label.
            clientTray = new ClientUi.ClientTray(this, "个人 VPN", pipeName, delegate {
                        return busy || OwnedForms.Length > 0;
                    }, delegate {
                        return Logout();
                    }, delegate(string message) {
                        status.Text = message;
                    }, "收起不会断开 VPN，网络检查和重连继续运行。直接退出须确认网络与账号均已正常退出。");
        }

        /// <summary>
        /// One switch sets the flag, toggles all six controls and replaces the status text. Callers
        /// need Busy(false, ...) to re-enable the form.
        /// </summary>
        private void Busy(bool value, string text) {
            busy = value;
            password.Enabled = username.Enabled = recovery.Enabled = disconnect.Enabled = connect.Enabled = permissionRecheck.Enabled = !value;
            status.Text = text;
        }

        /// <summary>
        /// A Windows permission explanation takes priority. Otherwise the VpnError code picks a
        /// fixed message, and any other exception counts as OPERATION_FAILED. Codes missing from
        /// the table are echoed in a generic message; for example, a VpnError "SESSION_EXPIRED"
        /// yields the generic text containing "（SESSION_EXPIRED）".
        /// </summary>
        internal static string Reason(Exception e) {
            string permission = WindowsPermissionGuidance.Describe(e);
            if (permission != null) {
                return permission;
            }

            VpnError ve = e as VpnError;
            string code = ve == null ? "OPERATION_FAILED" : ve.Code;
            Dictionary<string, string>
                guidance = new Dictionary<string, string>();

            guidance["RECOVERY_INVALID"] = "恢复码错误、已使用或已过期，请由管理员重新核对。";
            guidance["PASSWORD_WEAK"] = "新的 VPN 密码须为 12 至 128 位。";
            guidance["RATE_LIMIT"] = "恢复尝试过于频繁，请稍后操作。";
            guidance["LOCAL_OTHER_ACCOUNT"] = "本机保存的是另一个 VPN 账号，请先正常断开那个账号。";
            guidance["RECOVERY_RESULT_UNKNOWN"] = "恢复结果未确认，请联系管理员核对，不要重复提交。";
            guidance["INVALID_CREDENTIALS"] = "VPN 账号或密码错误。";
            guidance["AUTH_UNREACHABLE"] = "无法连接 VPN 认证服务，请检查当前网络。";
            guidance["AUTH_UNAVAILABLE"] = "个人 VPN 登录服务尚未就绪。";
            guidance["VPN_HEALTH_UNCONFIRMED"] = "网络核心未在预期时间内确认连接；请核对私人网络与主机状态后重试。";
            guidance["PRIVATE_ADDRESS_NOT_READY"] = "主机尚未分配私有网络地址（通常是主机侧网络仍在恢复）。请稍候再试；不要重复登录或换设备。";
            guidance["REVOCATION_UNCONFIRMED"] = "旧设备断开尚未确认，未发放新的授权，请稍后重试。";
            guidance["SESSION_INVALID"] = "该授权已退出或已切换到其他设备，请重新登录。";
            guidance["RUNTIME_MISSING"] = "安装包缺少网络组件，请从下载页重新下载。";
            guidance["RUNTIME_MISMATCH"] = "网络组件校验失败，未启动。";
            return guidance.ContainsKey(code) ? guidance[code] : "操作未完成（" + code + "），请重试或联系管理员。";
        }

        /// <summary>
        /// Polls tunnel health and peer-session presence through TunnelHealthWait within the 15 s
        /// peer and 60 s address budgets. It records the failure text in healthFailure and returns
        /// whether the tunnel ended healthy.
        /// </summary>
        internal async Task<bool> AwaitHealthy(
            Func<string, Task> progress,
            CancellationToken cancellation = default(CancellationToken)) {
            var health = await TunnelHealthWait.Await(
                    delegate { return tunnel.Healthy(); },
                    delegate { return tunnel.PeerSessionPresent(); },
                    progress == null ? (Action<string>)null : delegate(string text) {
                        progress(text);
                    },
                    null,
                    PeerSessionBudgetMs,
                    PrivateAddressBudgetMs,
                    TunnelHealthWait.PollMilliseconds,
                    cancellation,
                    null);
            healthFailure = health.Failure;
            return health.Healthy;
        }

        private async Task Activate(Dictionary<string, object> saved) {
            await RecoveryActivate(saved);
        }

        private async Task Login() {
            // Ignored while any login, resume, rebuild or probe is running, so two paths never
            // drive the tunnel at once.
            if (busy || recoveryInProgress || probeBusy) {
                return;
            }

            Busy(true, "正在验证 VPN 账号…");

            Exception
                failure = null;

            Dictionary<string, object>
                body,
                result = null;
            string username;
            VpnError
                conflict = null;

            try {
                // The endpoint file is checked before any credentials are sent, so a broken
                // installation fails first with a BUSINESS_INPUT_ code.
                RequireBusinessInputs();

                // The trimmed, lower-case name is sent and is also written into the saved result
                // later, so the stored grant matches what the server saw.
                username = this.username.Text.Trim().ToLowerInvariant();

                body = new Dictionary<string, object>();
                body["username"] = username;
                body["password"] = password.Text;
                body["deviceKey"] = api.PublicKey;

                // Only a VpnError is captured, so the already-online case can be examined. Every
                // other VpnError is rethrown just below.
                try {
                    result = await api.Post("login", body);
                } catch (VpnError v) {
                    conflict = v;
                }

                if (conflict != null) {
                    if (conflict.Code != "ACCOUNT_ALREADY_ONLINE" || !Protocol.Flag(conflict.Body, "switchRequired")) {
                        throw conflict;
                    }

                    if (MessageBox.Show(this, "此 VPN 账号已在其他设备使用。切换将断开旧设备，是否继续？", "确认换设备", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes) {
                        Busy(false, "已取消，旧设备连接不变。");
                        return;
                    }

                    // The second login repeats the same body plus the switch token returned with
                    // the conflict.
                    body["switchToken"] = Protocol.Str(conflict.Body, "switchToken");
                    status.Text = "正在确认旧设备已经断开…";

                    result = await api.Post("login", body);
                }

                result["username"] = username;

                // The grant is saved before activation, so Resume and a rebuild can reload it even
                // if activation fails.
                store.Save(result);
                intent.GrantSaved();
                // Clears any suspension or spent attempt budget left by an earlier failure, since
                // a fresh login is a new user request.
                ResetRecoveryBudget();

                password.Clear();

                status.Text = "正在启动网络并核对可信对端连接…";
                // Runs under a new generation, which cancels any probe or resume still in flight.
                await Activate(result);

                // hostPathPending may have been set during activation when the host did not
                // answer, and then the holding text is shown instead.
                Busy(false, hostPathPending
                    ? HostPathPendingText
                    : "个人 VPN 已连接。请在工程协同员工端使用业务账号登录。");
            } catch (Exception e) {
                failure = e;
            } finally {
                // The finally block also runs on the early return after the user cancels the
                // device switch.
                password.Clear();
            }

            if (failure != null) {
                // Called after the try, so the form is still busy when RecoveryFailed starts and
                // Busy(false, ...) is left to it.
                await ConnectionFailed(failure);
            }
        }

        /// <summary>
        /// Ignored while busy or while a dialog owned by this form is open. It shows the text from
        /// a fresh permission recheck.
        /// </summary>
        private void CheckPermission() {
            if (busy || OwnedForms.Length > 0) {
                return;
            }
            permissionStatus.Text = WindowsPermissionGuidance.Recheck(WindowsPermissionProbe.ReadCurrent);
        }

        private async Task ConnectionFailed(Exception failure) {
            await RecoveryFailed(failure);
        }

        private async Task Resume() {
            await RecoveryResume();
        }

        /// <summary>
        /// Opens the recovery dialog modally. Its callback runs PasswordRecovery.Execute with store
        /// access, a stop step that ends the user intent, advances the generation, stops both
        /// timers and suspends recovery, a tunnel-stop step and the "recover" call. attempted is
        /// set when the callback starts, and succeeded is set only after Execute returns without
        /// throwing.
        /// </summary>
        private void Recover() {
            if (busy || recoveryInProgress || probeBusy) {
                return;
            }

            bool attempted = false;
            bool succeeded = false;
            string oldStatus = status.Text;
            Busy(true, "请在恢复窗口中操作；不会自动登录。");

            try {
                // Inside this block, recovery names the dialog and hides the button field of the
                // same name.
                using (RecoveryForm recovery = new RecoveryForm(username.Text, async delegate(string u, string c, string p) {
                    attempted = true;
                    await PasswordRecovery.Execute(
                            u,
                            c,
                            p,
                            delegate { return store.Load(); },
                            delegate(Dictionary<string, object> v) { store.Save(v); },
                            delegate { store.Clear(); },
                            delegate {
                                intent.StopRequested();
                                AdvanceRecoveryGeneration();
                                timer.Stop();
                                probeTimer.Stop();
                                automaticRecoverySuspended = true;
                            },
                            async delegate {
                                await tunnel.Stop();
                                connected = false;
                                hostPathPending = false;
                            },
                            delegate(Dictionary<string, object> body) { return api.Post("recover", body); });
                    username.Text = u;
                    password.Clear();
                    succeeded = true;
                })) {
                    recovery.ShowDialog(this);
                }
            } finally {
                // Clear untouched counterpart too if the operator cancels.
                this.password.Clear();
                // Three outcomes: reset confirmed, a submission whose result is unknown, or a
                // dialog closed without a submission, which restores the old status.
                Busy(false, succeeded
                    ? "VPN 密码已重设，请用新 VPN 密码主动登录。业务密码未变。"
                    : attempted ? "VPN 恢复未确认；未自动连接。请核对恢复窗口提示或联系管理员。" : oldStatus);
            }
        }

        private async Task<bool> Logout() {
            return await RecoveryLogout();
        }

        [STAThread]
        private static void Main(string[] args) {
            // With exactly "--privileged-network" and one more argument, the process only runs the
            // privileged helper and exits with its code, without showing any window.
            if (args.Length == 2 && args[0] == "--privileged-network") {
                Environment.ExitCode = PrivilegedBridge.Execute(args[1]);
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The lease name contains the current user's SID, so each Windows user gets one
            // instance.
            using (
                ClientInstanceLease instance = new ClientInstanceLease(
                        "Local\\EngineeringPersonalVPN-" + WindowsIdentity.GetCurrent().User.Value)) {
                if (!instance.Owned) {
                    using (ClientUi.ClientInstance existing = new ClientUi.ClientInstance("PersonalVPN")) {
                        // A second instance first asks the owner over its pipe to show its window.
                        // The message appears only if that request fails.
                        if (!ClientUi.ClientInstance.TryShow(existing.PipeName)) {
                            MessageBox.Show(
                                    "个人 VPN 窗口已打开，请双击托盘图标恢复现有窗口；未启动第二套网络控制。",
                                    "工程协同 · 个人 VPN",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Information);
                        }
                    }
                    return;
                }
                using (ClientUi.ClientInstance owned = new ClientUi.ClientInstance("PersonalVPN")) {
                    Application.Run(new LoginForm(owned.PipeName));
                }
            }
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds on a clock unaffected by system time changes.
        /// For example, a timestamp of 25,000,000 at a frequency of 10,000,000 gives 2500.
        /// </summary>
        private static long RecoveryNow() {
            return (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
        }

        private void InitializeRecovery() {
            LoadBusinessEndpoint();
            probeTimer.Interval = (int)TunnelRecovery.ProbeIntervalMs;
            probeTimer.Tick += async delegate {
                // The new interval applies from the next tick: the foreground interval while the
                // window is visible, the background one otherwise.
                probeTimer.Interval = (int)(Visible ? TunnelRecovery.ProbeIntervalForegroundMs : TunnelRecovery.ProbeIntervalMs);

                await ProbeTick();
            };
            FormClosed += delegate {
                // Advancing the generation on close cancels outstanding awaits, so their next
                // RequireRecovery throws instead of touching disposed controls.
                AdvanceRecoveryGeneration();
                probeTimer.Stop();
                probeTimer.Dispose();
                recoveryCancellation.Dispose();
            };
        }

        /// <summary>
        /// The new source is installed before the old one is cancelled, so code that reacts to the
        /// cancellation already sees the fresh token. For example, generation 4 becomes 5, and any
        /// work holding 4 fails CurrentRecovery.
        /// </summary>
        private CancellationToken AdvanceRecoveryGeneration() {
            probeGeneration++;
            CancellationTokenSource previous = recoveryCancellation;
            recoveryCancellation = new CancellationTokenSource();
            previous.Cancel();
            previous.Dispose();
            return recoveryCancellation.Token;
        }

        private bool CurrentRecovery(int generation, CancellationToken token) {
            // intent.Requested turns false after StopRequested, so a logout also makes running
            // work stale.
            return !IsDisposed && intent.Requested && generation == probeGeneration && !token.IsCancellationRequested;
        }

        /// <summary>
        /// Staleness is checked before and after the endpoint file is reloaded. A changed or
        /// removed endpoint file stops the next step with a BUSINESS_INPUT_ VpnError rather than a
        /// cancellation.
        /// </summary>
        private void RequireRecovery(int generation, CancellationToken token) {
            if (!CurrentRecovery(generation, token)) {
                throw new OperationCanceledException(token);
            }
            RequireBusinessInputs();
            if (!CurrentRecovery(generation, token)) {
                throw new OperationCanceledException(token);
            }
        }

        /// <summary>
        /// On failure all three endpoint values are cleared. The exception message is kept only if
        /// it is one of the eight listed codes; anything else becomes BUSINESS_INPUT_UNAVAILABLE.
        /// Every result starts with BUSINESS_INPUT_, which RecoveryFailed treats as a configuration
        /// problem.
        /// </summary>
        private void LoadBusinessEndpoint() {
            try {
                PinnedBusinessEndpoint endpoint = PinnedBusinessEndpoint.Read(AppDomain.CurrentDomain.BaseDirectory);
                businessHost = endpoint.Host;
                businessPort = endpoint.Port;
                businessPinnedSha = endpoint.CertificateSha256;
                businessInputError = "";
            } catch (Exception e) {
                businessHost = "";
                businessPort = 0;
                businessPinnedSha = "";
                string code = e.Message;
                businessInputError = code == "BUSINESS_INPUT_MISSING"
                       || code == "BUSINESS_INPUT_HASH"
                       || code == "BUSINESS_INPUT_REPARSE"
                       || code == "BUSINESS_INPUT_SCHEMA"
                       || code == "BUSINESS_INPUT_IDENTITY"
                       || code == "BUSINESS_INPUT_SIZE"
                       || code == "BUSINESS_INPUT_READ"
                       || code == "BUSINESS_INPUT_CHANGED"
                    ? code
                    : "BUSINESS_INPUT_UNAVAILABLE";
            }
        }

        private void RequireBusinessInputs() {
            LoadBusinessEndpoint();
            if (businessInputError != "") {
                throw new VpnError(businessInputError, null);
            }
        }

        /// <summary>
        /// Used after a confirmed connection or a fresh login. It also lifts the suspension and the
        /// host-pending state.
        /// </summary>
        private void ResetRecoveryBudget() {
            probeFailures = 0;
            probeAttempts = 0;
            probeNextAttemptAt = 0;
            automaticRecoverySuspended = false;
            hostPathPending = false;
        }

        /// <summary>
        /// Keeps the tunnel running and marks only the host as unconfirmed. Restarting the timers
        /// lets the probe keep checking the host without a rebuild.
        /// </summary>
        private void HoldExistingTunnelForHost() {
            connected = false;
            hostPathPending = true;
            networkChangePending = false;
            status.Text = HostPathPendingText;
            StartRecoveryTimers();
        }

        /// <summary>
        /// At the attempt limit, recovery is suspended. Before the backoff deadline, the call
        /// returns false without counting an attempt. Otherwise it counts one and sets the next
        /// deadline; for example, 0 attempts become 1 and the next attempt waits until now plus
        /// BackoffFor(1).
        /// </summary>
        private bool ReserveAutomaticRecovery() {
            if (automaticRecoverySuspended) {
                return false;
            }
            if (probeAttempts >= TunnelRecovery.MaxAttempts) {
                SuspendAutomaticRecovery("多次恢复后仍未确认可信主机连接，已停止自动重连；请核对网络后主动登录。");
                return false;
            }
            long now = RecoveryNow();
            if (now < probeNextAttemptAt) {
                return false;
            }
            probeAttempts++;
            probeNextAttemptAt = now + TunnelRecovery.BackoffFor(probeAttempts);
            return true;
        }

        /// <summary>
        /// Stops both timers and marks the connection unconfirmed but leaves the tunnel itself
        /// running.
        /// </summary>
        private void SuspendAutomaticRecovery(string message) {
            automaticRecoverySuspended = true;
            connected = false;
            timer.Stop();
            probeTimer.Stop();
            status.Text = message;
        }

        private void StartRecoveryTimers() {
            // Timers start only while recovery is allowed and the user still wants the VPN.
            if (!automaticRecoverySuspended && intent.Requested && !IsDisposed) {
                timer.Start();
                probeTimer.Start();
            }
        }

        /// <summary>
        /// Before the handle exists or after disposal, the change is dropped. The conditions are
        /// checked again on the UI thread. The flag is set first and is cleared only when a Resume
        /// actually begins, so a change seen while busy is replayed later by
        /// DrainPendingNetworkChange.
        /// </summary>
        private void QueueNetworkChange() {
            if (!IsHandleCreated || IsDisposed) {
                return;
            }
            try {
                BeginInvoke((Action)async delegate {
                    if (!IsDisposed && intent.Requested && !automaticRecoverySuspended) {
                        networkChangePending = true;
                        if (!busy && !recoveryInProgress && !probeBusy) {
                            await Resume();
                        }
                    }
                });
            } catch (InvalidOperationException) {
                // A handle/form close race is equivalent to no listener.
            }
        }

        private void DrainPendingNetworkChange() {
            if (networkChangePending && !busy && !probeBusy && !recoveryInProgress && !automaticRecoverySuspended && intent.Requested && !IsDisposed) {
                QueueNetworkChange();
            }
        }

        /// <summary>
        /// A login activation takes a new generation, which cancels any probe or resume that is
        /// still running.
        /// </summary>
        private async Task RecoveryActivate(Dictionary<string, object> saved) {
            CancellationToken token = AdvanceRecoveryGeneration();
            int generation = probeGeneration;

            await ActivateCurrent(saved, generation, token);
        }

        private async Task ActivateCurrent(Dictionary<string, object> saved, int generation, CancellationToken token) {
            RequireRecovery(generation, token);
            if (saved == null) {
                throw new VpnError("SESSION_INVALID", null);
            }
            // credentialExpiresAt is read as Unix milliseconds. A missing value, or one at or
            // before the current UTC time, throws SESSION_EXPIRED before the tunnel is touched.
            if (!saved.ContainsKey("credentialExpiresAt")
                    || Convert.ToDouble(saved["credentialExpiresAt"])
                    <= (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds) {
                throw new VpnError("SESSION_EXPIRED", null);
            }
            RequireRecovery(generation, token);
            await tunnel.Connect(saved, token);
            RequireRecovery(generation, token);
            bool businessReachable = await AwaitBusinessReachable(generation, token);
            RequireRecovery(generation, token);
            // An unreachable host holds the tunnel instead of failing, so the probe timer keeps
            // checking it.
            if (!businessReachable) {
                HoldExistingTunnelForHost();
                return;
            }
            connected = true;
            ResetRecoveryBudget();
            StartRecoveryTimers();
        }

        /// <summary>
        /// Gives the probe 5000 ms. A trust or input rejection throws, while any other failure only
        /// returns false.
        /// </summary>
        private async Task<bool> AwaitBusinessReachable(int generation, CancellationToken token) {
            RequireRecovery(generation, token);
            HostProbe.Outcome outcome = await HostProbe.Probe(
                    businessHost, businessPort, businessPinnedSha, 5000, token);
            RequireRecovery(generation, token);
            if (outcome.Reason == "PROBE_TLS_UNAUTHENTICATED"
                    || outcome.Reason == "PROBE_INPUT_INVALID") {
                // Fail closed rather than downgrading a substitution to a transient not-ready state.
                throw new VpnError("PRIVATE_HOST_CERTIFICATE_REJECTED", null);
            }
            return outcome.Ok;
        }

        /// <summary>
        /// Generation and token are captured before the first await, so a Resume, logout or rebuild
        /// started meanwhile turns this tick stale. The probe result is ProbeOk when it passed,
        /// ProbeUnauthorized for a certificate or input rejection and ProbeUnreachable otherwise.
        /// The local tunnel is queried only when the host is unreachable.
        /// </summary>
        private async Task ProbeTick() {
            if (probeBusy || busy || recoveryInProgress || automaticRecoverySuspended || !intent.Requested || IsDisposed) {
                return;
            }

            // Set before the first await so overlapping ticks and other operations back off.
            probeBusy = true;

            int generation;
            CancellationToken token;
            Exception failure = null;

            generation = probeGeneration;
            token = recoveryCancellation.Token;

            try {
                RequireRecovery(generation, token);
                HostProbe.Outcome outcome = await HostProbe.Probe(
                        businessHost, businessPort, businessPinnedSha, 5000, token);
                RequireRecovery(generation, token);
                int probe = outcome.Ok
                    ? TunnelRecovery.ProbeOk
                    : outcome.Reason == "PROBE_TLS_UNAUTHENTICATED" || outcome.Reason == "PROBE_INPUT_INVALID" ? TunnelRecovery.ProbeUnauthorized : TunnelRecovery.ProbeUnreachable;
                bool localPresent = false;
                if (probe == TunnelRecovery.ProbeUnreachable) {
                    localPresent = await tunnel.Healthy();
                    RequireRecovery(generation, token);
                }
                // The decision gets the current counters and both the captured and current
                // generations. Its counters are stored only after another staleness check, so a
                // stale tick never overwrites them.
                TunnelRecovery.Decision decision = TunnelRecovery.AfterProbeWithLocalTunnel(
                    probe, localPresent, RecoveryNow(),
                        intent.Requested, busy || recoveryInProgress, generation, probeGeneration,
                        probeFailures, probeAttempts, probeNextAttemptAt);

                RequireRecovery(generation, token);
                probeFailures = decision.ConsecutiveFailures;
                probeAttempts = decision.Attempts;
                probeNextAttemptAt = decision.NextAttemptAtMs;
                if (decision.Action == TunnelRecovery.ActionSkip) {
                    return;
                } else if (decision.Action == TunnelRecovery.ActionHealthy) {
                    connected = true;
                    hostPathPending = false;
                    status.Text = "个人 VPN 已连接（可信业务主机数据路径已核对）。";
                    return;
                } else if (decision.Action == TunnelRecovery.ActionHold
                           && decision.Fault == TunnelRecovery.FaultHost) {
                    // The sustained peer is real and its private address is present. A business host
                    // that is still hardening or publishing remains on bounded host-path polling,
                    // without stopping/recreating or revoking the valid tunnel.
                    HoldExistingTunnelForHost();
                    return;
                } else {
                    connected = false;
                    if (decision.Action == TunnelRecovery.ActionGiveUp) {
                        if (decision.Fault == TunnelRecovery.FaultTrust) {
                            // Certificate/input substitution is deterministic and may not be retried.
                            throw new VpnError("PRIVATE_HOST_CERTIFICATE_REJECTED", null);
                        }
                        SuspendAutomaticRecovery("多次恢复后仍未确认可信主机连接，已停止自动重连；请核对网络后主动登录。");
                        return;
                    } else if (decision.Action == TunnelRecovery.ActionRebuild) {
                        // The rebuild runs under a new generation.
                        status.Text = "可信主机数据路径不可达，正在核对并受控恢复；尚未确认连接。";
                        await RebuildAfterProbe(generation, token);
                        return;
                    } else {
                        // The default path keeps the tunnel and shows the consecutive failure
                        // count against three.
                        status.Text = "可信主机数据路径暂未确认，继续观察（" + probeFailures + "/3）。";
                    }
                }
            } catch (OperationCanceledException) {
                // Intentional stop/replacement is neither tunnel health nor user failure.
            } catch (Exception e) {
                failure = e;
            } finally {
                // probeBusy is cleared before any failure handling, so RecoveryFailed and later
                // ticks are not blocked. A pending network change is replayed here only when there
                // is no failure to handle first.
                probeBusy = false;
                if (failure == null) {
                    DrainPendingNetworkChange();
                }
            }

            // A failure is handled only if this tick is still current; otherwise a newer operation
            // already owns the state.
            if (failure != null && CurrentRecovery(generation, token)) {
                await RecoveryFailed(failure);
            }

            DrainPendingNetworkChange();
        }

        /// <summary>
        /// Runs only if the probe's generation is still current and nothing else is running. It
        /// then takes its own generation, renews the grant, saves it, stops the tunnel and
        /// activates again.
        /// </summary>
        private async Task RebuildAfterProbe(int previousGeneration, CancellationToken previousToken) {
            if (!CurrentRecovery(previousGeneration, previousToken) || busy || recoveryInProgress || automaticRecoverySuspended) {
                return;
            }

            RequireRecovery(previousGeneration, previousToken);
            recoveryInProgress = true;
            CancellationToken token = AdvanceRecoveryGeneration();
            int generation = probeGeneration;
            Exception failure = null;

            try {
                RequireRecovery(generation, token);
                var oldSaved = store.Load();
                if (oldSaved == null || Protocol.Flag(oldSaved, "logoutPending")) {
                    throw new VpnError("SESSION_INVALID", null);
                }

                // Only a renew success may overwrite the saved material.
                var renewed = await api.Post("renew", api.Proof(oldSaved, "renew"));
                RequireRecovery(generation, token);
                // Renewed fields overwrite the saved ones, and fields the server did not return
                // are kept.
                foreach (var item in renewed) {
                    oldSaved[item.Key] = item.Value;
                }

                RequireRecovery(generation, token);
                store.Save(oldSaved);
                RequireRecovery(generation, token);
                // The tunnel is stopped only after the renewed grant is saved, so a failed renewal
                // leaves the running tunnel alone.
                await tunnel.Stop();
                RequireRecovery(generation, token);
                connected = false;
                await ActivateCurrent(oldSaved, generation, token);
                RequireRecovery(generation, token);
            } catch (OperationCanceledException) {
                // A network change, manual stop, logout, suspension or normal rebuild owns final state.
            } catch (Exception e) {
                failure = e;
            } finally {
                recoveryInProgress = false;
            }

            if (failure != null && CurrentRecovery(generation, token)) {
                await RecoveryFailed(failure);
            }
        }

        private async Task RecoveryResume() {
            if (busy || recoveryInProgress || probeBusy || automaticRecoverySuspended || !intent.Requested || IsDisposed) {
                return;
            }
            // This resume serves any queued network change, so the flag is cleared before the new
            // generation starts.
            networkChangePending = false;
            CancellationToken token = AdvanceRecoveryGeneration();
            int generation = probeGeneration;
            Exception failure = null;
            Busy(true, "正在核对授权与可信主机数据路径…");
            try {
                RequireRecovery(generation, token);
                Dictionary<string, object> saved = store.Load();
                if (saved == null) {
                    throw new VpnError("SESSION_INVALID", null);
                }
                if (Protocol.Flag(saved, "logoutPending")) {
                    throw new VpnError("REVOCATION_UNCONFIRMED", null);
                }
                bool attempted = false;
                // The attempt budget is spent before renewing only when nothing is connected or
                // held. A connected or holding client renews without spending it.
                if (!connected && !hostPathPending) {
                    if (!ReserveAutomaticRecovery()) {
                        Busy(false, automaticRecoverySuspended ? status.Text : "恢复仍在等待退避期限，尚未确认连接。");
                        return;
                    }
                    attempted = true;
                }
                var result = await api.Post("renew", api.Proof(saved, "renew"));
                RequireRecovery(generation, token);
                // Read before the merge. The server's "unchanged" flag together with a healthy
                // tunnel lets the existing tunnel stay.
                bool unchanged = Protocol.Flag(result, "unchanged");
                foreach (var item in result) {
                    saved[item.Key] = item.Value;
                }
                RequireRecovery(generation, token);
                store.Save(saved);
                bool alreadyHealthy = await tunnel.Healthy();
                RequireRecovery(generation, token);
                bool businessReachable = false;
                if (alreadyHealthy) {
                    businessReachable = await AwaitBusinessReachable(generation, token);
                    RequireRecovery(generation, token);
                }
                // With an unchanged grant and a healthy tunnel, an unreachable host means hold and
                // a reachable host means connected. Any other case reconnects through
                // ActivateCurrent. For example, if the client was connected and renewal reports a
                // change, an attempt is reserved only at this point.
                if (unchanged && alreadyHealthy && !businessReachable) {
                    HoldExistingTunnelForHost();
                    Busy(false, HostPathPendingText);
                    return;
                }
                if (unchanged && alreadyHealthy) {
                    connected = true;
                    ResetRecoveryBudget();
                    StartRecoveryTimers();
                } else {
                    connected = false;
                    if (!attempted && !ReserveAutomaticRecovery()) {
                        Busy(false, automaticRecoverySuspended ? status.Text : "恢复仍在等待退避期限，尚未确认连接。");
                        return;
                    }
                    RequireRecovery(generation, token);
                    await ActivateCurrent(saved, generation, token);
                    RequireRecovery(generation, token);
                }
                RequireRecovery(generation, token);
                Busy(false, hostPathPending
                    ? HostPathPendingText
                    : "个人 VPN 已连接，授权与可信业务主机数据路径已核对。");
            } catch (OperationCanceledException) {
                // Only the current generation resets the form; a newer operation owns the status
                // otherwise.
                if (generation == probeGeneration && !IsDisposed) {
                    Busy(false, "连接操作已取消，未确认新连接。");
                }
            } catch (Exception e) {
                failure = e;
            }
            if (failure != null && CurrentRecovery(generation, token)) {
                await RecoveryFailed(failure);
            }
        }

        /// <summary>
        /// A local-query fault keeps the tunnel and holds. Otherwise the generation advances, the
        /// timers stop and a permission problem may end the user intent. The saved grant and
        /// intent.Failure decide whether retrying is still wanted, and the pause and cleanup
        /// policies, configuration problems or an exhausted budget suspend recovery. Then the
        /// tunnel is stopped, and a stop failure ends the intent.
        /// </summary>
        private async Task RecoveryFailed(Exception failure) {
            string code = failure is VpnError ? ((VpnError)failure).Code : "";
            if (LocalQueryFaultPolicy.IsUnconfirmed(code)) {
                // Do not clear the owned endpoint/route or stop the valid tunnel.
                connected = false;
                hostPathPending = true;
                networkChangePending = false;
                Busy(false, "本机网络状态查询尚未完成；未将查询失败认定为隧道断开，"
                            + "未因此停止网络或请求管理员授权。将继续核对；也可主动断开。");
                if (LocalQueryFaultPolicy.MustSuspend(code)) {
                    SuspendAutomaticRecovery("本机状态查询进程退出未确认，"
                                             + "已暂停自动恢复；未停止网络，请联系管理员核对。");
                } else {
                    StartRecoveryTimers();
                }
                return;
            }
            AdvanceRecoveryGeneration();
            // Captured after advancing, so the stop result is ignored if another operation takes
            // over while the tunnel stops.
            int generation = probeGeneration;
            connected = false;
            hostPathPending = false;
            timer.Stop();
            probeTimer.Stop();
            if (WindowsPermissionGuidance.Suspend(
                    failure,
                    delegate { intent.StopRequested(); automaticRecoverySuspended = true; },
                    delegate(string text) { Busy(false, text); })) {
                return;
            }
            Dictionary<string, object> state = null;
            try {
                state = store.Load();
            } catch {
                // An unreadable file closes the corresponding renew/automatic valve.
            }
            string reason = failure is VpnError ? ((VpnError)failure).Code : "OPERATION_FAILED";
            bool configurationProblem = reason.StartsWith("BUSINESS_INPUT_", StringComparison.Ordinal)
                                        || reason == "PRIVATE_HOST_CERTIFICATE_REJECTED";
            bool hasActiveUserIntent = intent.Failure(
                    reason, state != null && !Protocol.Flag(state, "logoutPending"));
            if (ConnectFailurePolicy.PauseAfterAttempt(reason)) {
                automaticRecoverySuspended = true;
            }
            if (ConnectFailurePolicy.CleanupUnconfirmed(reason)) {
                automaticRecoverySuspended = true;
                networkChangePending = false;
                Busy(false, "本次连接失败，提权清理结果未确认；"
                            + "已暂停自动重试，请主动选择断开并核对。"
                            + "不会自动再次弹出管理员授权。");
                return;
            }
            if (configurationProblem || probeAttempts >= TunnelRecovery.MaxAttempts || !hasActiveUserIntent) {
                automaticRecoverySuspended = true;
            }
            Busy(true, "连接尚未确认，正在正常核对本机网络停止状态…");
            try {
                await tunnel.Stop();
                if (generation != probeGeneration || IsDisposed) {
                    return;
                }
            } catch (Exception stopFailure) {
                if (generation != probeGeneration || IsDisposed) {
                    return;
                }

                intent.StopRequested();
                automaticRecoverySuspended = true;
                string stopStatus = WindowsPermissionGuidance.Describe(stopFailure);
                Busy(false, (stopStatus == null ? "" : stopStatus + " ")
                           + "停止网络未确认，请主动重试断开；不会自动连接。");
                return;
            }
            if (hasActiveUserIntent && !automaticRecoverySuspended) {
                // Only the Resume timer restarts. The probe timer waits for a later Resume or
                // activation to call StartRecoveryTimers.
                timer.Start();
            }
            // For example, PRIVATE_HOST_CERTIFICATE_REJECTED counts as a configuration problem, so
            // recovery is suspended and the message gets no suffix.
            string status = configurationProblem
                ? "可信主机或连接资料校验未通过（" + reason + "），请核对完整安装包；已停止自动重连。"
                : Reason(failure);
            Busy(false, status + (hasActiveUserIntent && !automaticRecoverySuspended
                ? " 将按原授权及有界恢复预算重新核对。"
                : automaticRecoverySuspended && !configurationProblem ? " 已停止自动重连，请核对后主动登录。" : ""));
        }

        private async Task<bool> RecoveryLogout() {
            // Only busy blocks a logout. A running probe or rebuild is cancelled by the generation
            // advance below.
            if (busy) {
                return false;
            }

            Busy(true, "正在正常断开并退出个人 VPN…");
            // The intent is ended and the work in flight is cancelled before any await, so no
            // timer or probe can reconnect during the logout.
            intent.StopRequested();
            AdvanceRecoveryGeneration();
            timer.Stop();
            probeTimer.Stop();
            automaticRecoverySuspended = true;
            networkChangePending = false;

            try {
                Dictionary<string, object> saved = store.Load();
                // Preserve renewal material until settle is confirmed.
                if (saved != null) {
                    // The flag is saved before the tunnel stops. If the process ends early, the
                    // next start refuses to auto-connect and Resume reports
                    // REVOCATION_UNCONFIRMED.
                    saved["logoutPending"] = true;
                    store.Save(saved);
                }
                await tunnel.Stop();
                connected = false;
                hostPathPending = false;

                if (saved != null) {
                    try {
                        // A failing server logout is swallowed, and the store is still cleared
                        // afterwards.
                        _ = await api.Post("logout", api.Proof(saved, "logout"));
                    } catch {
                    }
                }

                store.Clear();
                Busy(false, "已正常断开并退出 VPN 账号。");
                return true;
            } catch (Exception e) {
                // A failure loading or saving the store, or stopping the tunnel, keeps the
                // pending-logout flag and returns false, so the tray does not treat the exit as
                // complete.
                Busy(false, Reason(e) + " 退出未确认，不会自动重连，请重试断开。");
                return false;
            }
        }
    }
}
