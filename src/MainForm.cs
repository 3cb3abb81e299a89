/*
 * Hosts the launcher window: a borderless WinForms form filled by a WebView2 control showing a
 * local HTML page. The form and the page talk only through web messages. HandleWebMessage reduces
 * each message to an action name and dispatches it to account, top-up, token-route, install and
 * Codex-launch handlers, most of them started fire-and-forget. Two integer flags guard
 * concurrency: _launcherOperationActive admits one launcher operation at a time, and a nonzero
 * _conversationOperationActive rejects actions that IsSafeDuringConversationOperation does not
 * allow. Installers run PowerShell through RunProcessAndWaitWithProgress, which converts the
 * script's output into progress and log messages for the page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CodexLauncher
{
    internal sealed partial class MainForm : Form
    {
        private const string LatestReleaseApiUrl = "https://api.github.com/repos/Prinenor/CodexLink/releases/latest";
        private const string OfficialDownloadPageUrl = "https://studio.prinenor.top";

        /// <summary>
        /// Standard Win32 values. WM_NCLBUTTONDOWN with HTCAPTION starts a native caption drag. The
        /// HT* constants are WM_NCHITTEST results for the client area and for each resize edge and
        /// corner. ResizeBorder is the grip width in pixels.
        /// </summary>
        private const int WmNcLButtonDown = 0xA1;
        private const int HtCaption = 0x2;
        private const int WmNcHitTest = 0x84;
        private const int HtClient = 0x1;
        private const int HtLeft = 0xA;
        private const int HtRight = 0xB;
        private const int HtTop = 0xC;
        private const int HtTopLeft = 0xD;
        private const int HtTopRight = 0xE;
        private const int HtBottom = 0xF;
        private const int HtBottomLeft = 0x10;
        private const int HtBottomRight = 0x11;
        private const int ResizeBorder = 8;

        /// <summary>
        /// ReleaseCapture followed by SendMessage hands the current mouse press to the system
        /// caption drag. DestroyIcon frees the native handle that Bitmap.GetHicon creates.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
        [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// The length limit is raised to int.MaxValue so large web messages do not fail
        /// deserialization at the serializer's default limit.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly AccountService _account = new AccountService();
        private readonly CodexProcessService _codex = new CodexProcessService();
        private LauncherSettings _settings = new LauncherSettings();

        private WebView2 _webView;
        private CoreWebView2Environment _webEnvironment;
        private PaymentCheckoutView _paymentCheckout;
        private CdpInjectorService _injector;
        private TokenImportService _tokenImport;
        private TokenVaultService _tokenVault;
        private ConversationHistoryService _conversationHistory;
        private System.Windows.Forms.Timer _balanceTimer;
        /// <summary>
        /// False until the page sends ui-ready. The balance timer skips its refresh before then.
        /// </summary>
        private bool _uiReady;
        private NotifyIcon _trayIcon;
        private bool _allowExit;
        private bool _updateCheckRunning;
        private UpdateInfo _availableUpdate;
        /// <summary>
        /// Integer flags holding 0 or 1 so they can be used with Interlocked.CompareExchange and
        /// Volatile.Read from background tasks.
        /// </summary>
        private int _conversationOperationActive;
        private int _launcherOperationActive;
        private int _launcherBalanceRefreshActive;

        /// <summary>
        /// Order matters here. The services are built and settings loaded before QuotaPerUnit is
        /// copied and the session is read from disk. BuildUi is async void, so the constructor
        /// returns at its first await and the WebView2 control is added later on the UI thread.
        /// </summary>
        public MainForm()
        {
            Text = "CodexLink v1.7";
            // If the embedded logo cannot be turned into an icon, the generic application icon is
            // used so construction never fails here.
            try { Icon = CreateBrandIcon(); } catch { Icon = SystemIcons.Application; }

            AutoScaleMode = AutoScaleMode.None;
            try
            {
                var wa = Screen.PrimaryScreen != null ? Screen.PrimaryScreen.WorkingArea : new Rectangle(0, 0, 1280, 720);
                // The scale is never below 1, so low-DPI screens keep the base sizes. Example at
                // 144 DPI: scale 1.5 gives a margin of 24 and a preferred size of 720 × 1140. On a
                // 1920 × 1040 work area the height is capped at 1040 − 48 = 992. The minimum
                // becomes min(480, 720) × min(630, 992) = 480 × 630.
                float scale = 1f;
                using (var g = Graphics.FromHwnd(IntPtr.Zero))
                {
                    scale = Math.Max(1f, g.DpiX / 96f);
                }
                var margin = Math.Max(16, (int)Math.Round(16f * scale));
                var preferredWidth = (int)Math.Round(480f * scale);
                var preferredHeight = (int)Math.Round(760f * scale);
                var availableWidth = Math.Max((int)Math.Round(320f * scale), wa.Width - (margin * 2));
                var availableHeight = Math.Max((int)Math.Round(420f * scale), wa.Height - (margin * 2));
                Width = Math.Min(preferredWidth, availableWidth);
                Height = Math.Min(preferredHeight, availableHeight);
                MinimumSize = new Size(Math.Min((int)Math.Round(320f * scale), Width), Math.Min((int)Math.Round(420f * scale), Height));
            }
            catch
            {
                // Fallback when screen or DPI queries throw: unscaled base sizes.
                Width = 480;
                Height = 760;
                MinimumSize = new Size(320, 420);
            }

            // A 0 × 0 maximum size means there is no upper limit.
            MaximumSize = new Size(0, 0);
            StartPosition = FormStartPosition.CenterScreen;
            // No native frame. Moving, minimizing, maximizing and closing come from the page as
            // drag-window and window-* messages.
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Color.FromArgb(238, 243, 249);
            DoubleBuffered = true;

            // Service log callbacks route through PostLog, so service messages appear in the page
            // log.
            _injector = new CdpInjectorService(_account, (msg, level) => PostLog(msg, level));
            _injector.StatusChanged += (status) => PostStatus(status);
            _tokenVault = new TokenVaultService();
            _tokenImport = new TokenImportService(_account, (msg, level) => PostLog(msg, level), _tokenVault);
            _conversationHistory = new ConversationHistoryService(GetCodexRootPath(), Program.AppVersion);

            LoadSettings();
            _account.QuotaPerUnit = _settings.QuotaPerUnit;
            _account.LoadSessionFromDisk();
            BuildUi();
            InitTray();
        }

        /// <summary>
        /// Uses the embedded PNG scaled to 64 × 64, or the executable's own icon if the resource is
        /// absent. The GetHicon handle is destroyed in finally once the clone exists, so it does
        /// not leak.
        /// </summary>
        private static Icon CreateBrandIcon()
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("app-logo.png"))
            {
                if (stream == null) return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                using (var image = Image.FromStream(stream))
                using (var bmp = new Bitmap(image, new Size(64, 64)))
                {
                    IntPtr h = bmp.GetHicon();
                    try { return (Icon)Icon.FromHandle(h).Clone(); }
                    finally { DestroyIcon(h); }
                }
            }
        }

        private async void BuildUi()
        {
            // WebView2 profile data lives under LocalApplicationData, separate from the
            // executable's folder.
            var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodexLauncher", "webview2");
            _webEnvironment = await CoreWebView2Environment.CreateAsync(null, userData);
            _webView = new WebView2
            {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = BackColor,
                CreationProperties = new CoreWebView2CreationProperties
                {
                    UserDataFolder = userData,
                    BrowserExecutableFolder = null
                }
            };
            Controls.Add(_webView);
            await _webView.EnsureCoreWebView2Async(_webEnvironment);
            // Both virtual host names map to the same assets folder, so the page can address files
            // under either name.
            _webView.CoreWebView2.SetVirtualHostNameToFolderMapping("launcher.local", AssetsRoot(), CoreWebView2HostResourceAccessKind.Allow);
            _webView.CoreWebView2.SetVirtualHostNameToFolderMapping("launcher.assets", AssetsRoot(), CoreWebView2HostResourceAccessKind.Allow);
            _paymentCheckout = new PaymentCheckoutView();
            _paymentCheckout.LogRequested += (msg, level) => PostLog(msg, level);
            _paymentCheckout.RecoverTokenRequested += (orderNo, tokenKey) => Task.Run(() => _tokenImport.RecoverTokenFromPaymentOrder(orderNo, tokenKey));
            _paymentCheckout.Create();
            _webView.CoreWebView2.WebMessageReceived += HandleWebMessage;
            // Marking every new-window request as handled means links that try to open a window do
            // nothing instead of opening one.
            _webView.CoreWebView2.NewWindowRequested += (s, e) => { e.Handled = true; };
            var launcherIndexPath = Path.Combine(AssetsRoot(), "launcher-ui", "index.html");
            // The app version is added as a query string, so the page URL changes with each
            // version and a cached copy from an older build is not reused.
            var launcherIndexUri = new Uri(launcherIndexPath).AbsoluteUri + "?v=" + Uri.EscapeDataString(Program.AppVersion);
            _webView.CoreWebView2.Navigate(launcherIndexUri);

            SetupDrag();

            // A WinForms timer ticks on the UI thread every 30 s. Its refresh is non-interactive,
            // so failures are logged at debug level without a toast.
            _balanceTimer = new System.Windows.Forms.Timer();
            _balanceTimer.Interval = 30000;
            _balanceTimer.Tick += delegate { if (_uiReady) FireAndForget(DoRefreshBalanceAsync(false)); };
            _balanceTimer.Start();
        }

        /// <summary>
        /// Accepts either a bare action string such as "ui-ready" or a JSON object whose "action"
        /// field names it. For example, {"action":"login","username":"a"} gives payloadType "login"
        /// and a payload dictionary; "ui-ready" gives payloadType "ui-ready" and a null payload.
        /// </summary>
        private void HandleWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string raw;
            // TryGetWebMessageAsString throws when the page posted a non-string message. Such
            // messages are dropped.
            try { raw = e.TryGetWebMessageAsString(); } catch { return; }
            if (string.IsNullOrWhiteSpace(raw)) return;

            var payloadType = raw;
            Dictionary<string, object> payload = null;
            // Malformed JSON is ignored, leaving payloadType as the whole raw text. That matches
            // no case below, so the message has no effect.
            if (raw.TrimStart().StartsWith("{"))
            {
                try
                {
                    payload = _json.DeserializeObject(raw) as Dictionary<string, object>;
                    if (payload != null && payload.ContainsKey("action"))
                    {
                        payloadType = Convert.ToString(payload["action"]);
                    }
                }
                catch { }
            }

            // While a conversation operation runs, every action outside the allowed set is
            // refused. The page receives launcher-operation with ok = false so it can reset its
            // own state.
            if (Volatile.Read(ref _conversationOperationActive) != 0 && !IsSafeDuringConversationOperation(payloadType))
            {
                PostToast("对话备份/恢复正在进行，请等待完成后再执行其他操作。", true);
                PostWeb(new { type = "launcher-operation", ok = false, action = payloadType });
                return;
            }
            // During a launcher operation, only the three conversation actions are refused here.
            // Other launcher actions reach RunLauncherOperationAsync, which applies its own
            // single-operation check.
            if (Volatile.Read(ref _launcherOperationActive) != 0)
            {
                if (payloadType == "backup-conversations" || payloadType == "restore-conversations" || payloadType == "repair-conversation-sidebar")
                {
                    PostToast("正在切换或启动 Codex，请等待完成。", false);
                    return;
                }
            }

            // Unknown actions fall through and are ignored. clear-logs needs no host-side work.
            switch (payloadType)
            {
                case "ui-ready": OnUiReady(); break;
                case "drag-window":
                    // Releases the page's mouse capture, then sends a caption click so Windows
                    // runs the normal window drag loop.
                    ReleaseCapture();
                    SendMessage(Handle, WmNcLButtonDown, HtCaption, 0);
                    break;
                case "window-minimize": WindowState = FormWindowState.Minimized; break;
                case "window-maximize": WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; break;
                // Closing only hides the window to the tray.
                case "window-close": HideToTray(); break;
                case "login": FireAndForget(DoLoginAsync(payload)); break;
                case "register": FireAndForget(DoRegisterAsync(payload)); break;
                case "send-code": FireAndForget(DoSendCodeAsync(payload)); break;
                case "logout": DoLogout(); break;
                case "refresh-balance": FireAndForget(DoRefreshBalanceAsync()); break;
                case "check-update": FireAndForget(CheckForUpdatesAsync(true)); break;
                case "download-update": OpenUpdateDownload(); break;
                case "open-site": OpenSite(payload); break;
                case "open-topup": FireAndForget(DoLoadTopupAsync()); break;
                case "calculate-topup": FireAndForget(DoCalculateTopupAsync(payload)); break;
                case "create-topup-payment": FireAndForget(DoCreateTopupPaymentAsync(payload)); break;
                case "open-codex-root": OpenCodexRoot(); break;
                case "open-codex-config": OpenCodexConfig(); break;
                case "open-backup-folder": OpenConversationBackupFolder(); break;
                case "backup-conversations": FireAndForget(DoBackupConversationsAsync()); break;
                case "restore-conversations": FireAndForget(RestoreLatestConversationAsync(payload)); break;
                case "repair-conversation-sidebar": FireAndForget(RepairSidebarConversationAsync(payload)); break;
                // These actions share the single-operation guard in RunLauncherOperationAsync. The
                // install actions below run outside it.
                case "import-api": FireAndForget(RunLauncherOperationAsync("import-api", () => HandleImportApiAsync())); break;
                case "select-route": FireAndForget(RunLauncherOperationAsync("select-route", () => HandleSwitchToken(payload))); break;
                case "set-official-mode": FireAndForget(RunLauncherOperationAsync("set-official-mode", () => DoSetOfficialModeAsync(payload))); break;
                case "import-ccswitch-profiles": FireAndForget(RunLauncherOperationAsync("import-ccswitch-profiles", () => Task.Run(() => ImportTokensFromCcSwitch()))); break;
                case "reset-api-profiles": FireAndForget(RunLauncherOperationAsync("reset-api-profiles", () => HandleImportApiAsync(true))); break;
                case "install-online": FireAndForget(DoInstallCodexOnlineAsync()); break;
                case "install-offline": FireAndForget(Task.Run(() => OfflineInstallCodex())); break;
                case "start-codex": FireAndForget(RunLauncherOperationAsync("start-codex", () => HandleLaunchCodexAsync(false))); break;
                case "restart-codex": FireAndForget(RunLauncherOperationAsync("restart-codex", () => HandleLaunchCodexAsync(true))); break;
                case "stop-inject": FireAndForget(RunLauncherOperationAsync("stop-inject", () => HandleDisconnectAsync())); break;
                case "clear-logs": break;
            }
        }

        /// <summary>
        /// Sends the page its initial state in a fixed order: assets, settings, balance, status. It
        /// then migrates stored tokens, starts an update check, refreshes the balance for a
        /// restored session, and finally sends routes.
        /// </summary>
        private void OnUiReady()
        {
            _uiReady = true;
            PostWeb(new { type = "assets", logo = ReadEmbeddedDataUrl("app-logo.png", "image/png"), qr = ReadEmbeddedDataUrl("support-qr.png", "image/png") });
            // The stored password is sent back only when RememberPassword is set; otherwise the
            // page gets an empty string.
            PostWeb(new { type = "settings", baseUrl = _settings.BaseUrl, username = _settings.Username, password = (_settings.RememberPassword ? SafeUnprotectPassword() : ""), debugPort = _settings.DebugPort, version = Program.AppVersion, name = Program.AppName });
            PostBalance();
            PostStatus(_injector.Status);
            PostLog("启动器就绪。", "ok");
            try
            {
                // Initialize reports how many stored tokens it imported or skipped. The log entry
                // appears only when either count is nonzero.
                var migration = _tokenVault.Initialize();
                if (migration.Imported > 0 || migration.Skipped > 0)
                {
                    PostLog("已迁移旧版令牌：导入 " + migration.Imported + " 条，跳过 " + migration.Skipped + " 条。", "info");
                }
            }
            catch (Exception ex)
            {
                PostLog("初始化令牌库失败: " + PublicMessageSanitizer.Sanitize(ex.Message), "error");
            }
            FireAndForget(CheckForUpdatesAsync(false));
            if (_account.State.LoggedIn)
            {
                PostLog("已恢复本地登录会话。", "info");
                FireAndForget(DoRefreshBalanceAsync(false));
            }
            // Route errors are swallowed here because the quiet refresh already sends an empty
            // route list on failure.
            try { RefreshRoutesUi(true); } catch { }
        }

        /// <summary>
        /// The flag is set from 0 to 1 atomically. A second call while it is 1 is refused with a
        /// toast and a log entry and never runs its operation. Exceptions are reported through
        /// PublicMessageSanitizer, and the flag is cleared in finally whether the operation
        /// succeeded or failed.
        /// </summary>
        private async Task RunLauncherOperationAsync(string action, Func<Task> operation)
        {
            if (operation == null) return;
            if (Interlocked.CompareExchange(ref _launcherOperationActive, 1, 0) != 0)
            {
                PostToast("正在执行另一个操作，请等待完成。", false);
                PostLog("拒绝并发启动器操作: " + action, "info");
                return;
            }
            try
            {
                await operation().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                PostLog(action + " 失败: " + PublicMessageSanitizer.Sanitize(ex.Message), "error");
                PostToast(PublicMessageSanitizer.Sanitize(ex.Message), true);
            }
            finally
            {
                Interlocked.Exchange(ref _launcherOperationActive, 0);
            }
        }

        /// <summary>
        /// The OnlyOnFaulted continuation observes and logs the root exception of a failed task.
        /// Successful and cancelled tasks produce nothing.
        /// </summary>
        private void FireAndForget(Task task)
        {
            if (task == null) return;
            task.ContinueWith(t =>
            {
                if (t.IsFaulted && t.Exception != null)
                {
                    PostLog("后台任务失败: " + t.Exception.GetBaseException().Message, "error");
                }
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        private async Task DoRegisterAsync(Dictionary<string, object> payload)
        {
            // Each field falls back to the stored base URL or an empty string when the payload or
            // key is missing.
            string baseUrl = Convert.ToString(payload != null && payload.ContainsKey("baseUrl") ? payload["baseUrl"] : _settings.BaseUrl);
            string username = Convert.ToString(payload != null && payload.ContainsKey("username") ? payload["username"] : "");
            string password = Convert.ToString(payload != null && payload.ContainsKey("password") ? payload["password"] : "");
            string email = Convert.ToString(payload != null && payload.ContainsKey("email") ? payload["email"] : "");
            string code = Convert.ToString(payload != null && payload.ContainsKey("code") ? payload["code"] : "");
            // Email and code are checked before anything is saved. A missing value stops the
            // method with a toast and leaves settings unchanged.
            if (string.IsNullOrWhiteSpace(email)) { PostToast("注册邮箱/绑定邮箱不能为空。", true); return; }
            if (string.IsNullOrWhiteSpace(code)) { PostToast("请先点击“发送验证码”并填写邮箱验证码。", true); return; }
            _settings.BaseUrl = baseUrl.TrimEnd('/');
            _settings.Username = username;
            _settings.RememberPassword = ReadBool(payload, "remember", _settings.RememberPassword);
            // Settings are saved before the network call, so the base URL and username persist
            // even if registration fails. The password is not stored by this method.
            ClampSettings(); SaveSettings();
            await _account.RegisterAsync(_settings.BaseUrl, username, password, email.Trim(), code.Trim(), "").ConfigureAwait(false);
            PostLog("注册成功，绑定邮箱: " + email.Trim(), "ok");
            await DoRefreshBalanceAsync(false).ConfigureAwait(false);
        }

        private async Task DoSendCodeAsync(Dictionary<string, object> payload)
        {
            string baseUrl = Convert.ToString(payload != null && payload.ContainsKey("baseUrl") ? payload["baseUrl"] : _settings.BaseUrl);
            string email = Convert.ToString(payload != null && payload.ContainsKey("email") ? payload["email"] : "");
            _settings.BaseUrl = baseUrl.TrimEnd('/');
            ClampSettings(); SaveSettings();
            // The email is not validated here. An empty value is trimmed and passed on, and any
            // error propagates to FireAndForget's log.
            await _account.SendEmailCodeAsync(_settings.BaseUrl, email.Trim()).ConfigureAwait(false);
            PostToast("验证码已发送，请查收邮箱。", false);
            PostLog("验证码已发送到: " + email.Trim(), "ok");
        }

        private async Task DoLoginAsync(Dictionary<string, object> payload)
        {
            string baseUrl = Convert.ToString(payload != null && payload.ContainsKey("baseUrl") ? payload["baseUrl"] : _settings.BaseUrl);
            string username = Convert.ToString(payload != null && payload.ContainsKey("username") ? payload["username"] : "");
            string password = Convert.ToString(payload != null && payload.ContainsKey("password") ? payload["password"] : "");
            _settings.BaseUrl = baseUrl.TrimEnd('/');
            _settings.Username = username;
            _settings.RememberPassword = ReadBool(payload, "remember", _settings.RememberPassword);
            // With remember on, the password is saved encrypted. With it off, the stored password
            // file is deleted and PasswordProtected is cleared, so a previously remembered
            // password is forgotten before the login attempt.
            if (_settings.RememberPassword)
            {
                SaveEncryptedPassword(password);
            }
            else
            {
                WindowsSecureStore.DeleteFile(AppConfig.PasswordFile, WindowsSecureStore.PasswordScope);
                _settings.PasswordProtected = null;
            }
            ClampSettings();
            SaveSettings();
            // A failed login throws out of this method after settings were already saved. The
            // error is then reported only by FireAndForget.
            await _account.LoginAsync(_settings.BaseUrl, username, password).ConfigureAwait(false);
            PostLog("登录成功: " + username, "ok");
            await DoRefreshBalanceAsync(false).ConfigureAwait(false);
        }

        private void DoLogout()
        {
            _account.ClearSession();
            PostBalance();
            PostLog("已退出登录。", "info");
        }

        private async Task DoRefreshBalanceAsync(bool interactive = true)
        {
            // When logged out, only the empty balance is posted. Overlapping refreshes, such as a
            // timer tick during a manual refresh, are dropped by the flag check.
            if (!_account.State.LoggedIn) { PostBalance(); return; }
            if (Interlocked.CompareExchange(ref _launcherBalanceRefreshActive, 1, 0) != 0) return;
            try
            {
                await _account.RefreshBalanceAsync().ConfigureAwait(false);
                PostBalance();
                if (interactive) PostLog("余额已同步。", "info");
            }
            catch (AccountSessionExpiredException ex)
            {
                PostBalance();
                PostLog("会话已失效: " + ex.Message, "warn");
                PostToast("会话已失效，请重新登录。", true);
            }
            catch (AccountAuthRequiredException ex)
            {
                _account.ClearSession();
                PostBalance();
                PostLog("会话已过期: " + ex.Message, "warn");
                PostToast("会话已过期，请重新登录。", true);
            }
            catch (Exception ex)
            {
                PostLog("余额调试: " + PublicMessageSanitizer.Sanitize(ex.Message), "debug");
                if (interactive) PostToast("刷新余额失败：" + PublicMessageSanitizer.Sanitize(ex.Message), true);
            }
            finally
            {
                Interlocked.Exchange(ref _launcherBalanceRefreshActive, 0);
            }
        }

        private async Task DoLoadTopupAsync()
        {
            // Without a login the page gets a toast and no topup-info message.
            if (!_account.State.LoggedIn)
            {
                PostToast("请先登录后再加载支付方式。", true);
                return;
            }
            try
            {
                var info = await _account.GetTopupInfoAsync().ConfigureAwait(false);
                PostWeb(new { type = "topup-info", info = info });
            }
            catch (Exception ex)
            {
                PostToast(PublicMessageSanitizer.Sanitize(ex.Message), true);
                PostLog("加载支付信息失败: " + PublicMessageSanitizer.Sanitize(ex.Message), "error");
            }
        }

        private async Task DoCalculateTopupAsync(Dictionary<string, object> payload)
        {
            try
            {
                string amountStr = Convert.ToString(payload != null && payload.ContainsKey("amount") ? payload["amount"] : "1");
                string method = Convert.ToString(payload != null && payload.ContainsKey("method") ? payload["method"] : "official");
                // An amount that does not parse in the current culture becomes 1.
                var decAmount = decimal.TryParse(amountStr, out decimal parsedAmount) ? parsedAmount : 1m;
                var calc = await _account.CalculateAmountAsync(decAmount, method).ConfigureAwait(false);
                // Derives the label from the discount factor. For example, 0.85 gives (1 − 0.85) ×
                // 100 = 15, shown as "15% OFF" with the original price. A factor of 1 or more
                // gives 0 or less, and the no-discount label is used.
                int discountPct = Convert.ToInt32(Math.Round((1.0 - calc.discount) * 100));
                string discountLabel = discountPct <= 0 ? "无折扣" : (discountPct + "% OFF (原价 ¥" + calc.original.ToString("0.00") + ")");
                PostWeb(new {
                    type = "calculate-total",
                    ok = true,
                    method = calc.method,
                    amount = calc.amount.ToString("0.##"),
                    total = calc.total.ToString("0.##"),
                    settlement = calc.settlement.ToString("0.##"),
                    original = calc.original.ToString("0.00"),
                    discount = discountLabel,
                    texts = new {
                        total = calc.original > 0 && calc.original != calc.total ? ("¥" + calc.original.ToString("0.##") + " → ¥" + calc.total.ToString("0.##")) : ("¥ " + calc.total.ToString("0.00")),
                        settlement = "¥ " + calc.settlement.ToString("0.00")
                    }
                });
            }
            catch (Exception ex)
            {
                PostWeb(new { type = "calculate-total", ok = false, message = ex.Message });
            }
        }

        private async Task DoCreateTopupPaymentAsync(Dictionary<string, object> payload)
        {
            try
            {
                string amountStr = Convert.ToString(payload != null && payload.ContainsKey("amount") ? payload["amount"] : "1");
                string method = Convert.ToString(payload != null && payload.ContainsKey("method") ? payload["method"] : "shop");
                // The defaults are channel 1, method "shop" and an empty channel code. An amount
                // that does not parse becomes 1.
                int channel = payload != null && payload.ContainsKey("channel") ? Convert.ToInt32(payload["channel"]) : 1;
                string channelCode = Convert.ToString(payload != null && payload.ContainsKey("channelCode") ? payload["channelCode"] : "");
                var decAmount = decimal.TryParse(amountStr, out decimal parsedAmount) ? parsedAmount : 1m;
                var payment = await _account.CreatePaymentAsync(decAmount, channel, method, channelCode).ConfigureAwait(false);
                // The checkout shows the token payment URL when one exists and falls back to the
                // plain QR text.
                var ticketWithTokenConfirm = !string.IsNullOrWhiteSpace(payment.TokenPaymentUrl)
                    ? payment.TokenPaymentUrl
                    : payment.QrCodeText;
                PostLog(string.Format("充值渠道 #{0} ({1}) 订单已创建: 店员单金额=¥{2}, 订单号={3}", payment.PaymentChannel, string.IsNullOrWhiteSpace(channelCode) ? "默认" : channelCode.Trim(), decAmount.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), payment.DisplayOrderNo), "info");
                byte[] tokenConfirmQrPngBytes = null;
                if (!string.IsNullOrWhiteSpace(payment.TokenPaymentUrl))
                {
                    // If the QR image cannot be rendered, null is passed on instead of failing the
                    // order.
                    try { tokenConfirmQrPngBytes = QrCodeRenderer.RenderPng(payment.TokenPaymentUrl); }
                    catch { tokenConfirmQrPngBytes = null; }
                }
                PostWeb(new {
                    type = "topup-payment",
                    ok = true,
                    message = "店员单已创建，请在支付弹窗中扫码完成。",
                    shopSn = payment.DisplayOrderNo,
                    amount = payment.Amount,
                    total = payment.Total,
                    settlement = payment.Settlement,
                    payment = new {
                        method = method,
                        displayOrderNo = payment.DisplayOrderNo,
                        paymentChannel = payment.PaymentChannel,
                        pricingCents = payment.PricingCents,
                        pricingCurrency = payment.PricingCurrency,
                        paymentCents = payment.PaymentCents,
                        paymentCurrency = payment.PaymentCurrency,
                        amount = payment.Amount,
                        total = payment.Total,
                        settlement = payment.Settlement,
                        status = payment.Status,
                        expireTime = payment.ExpireTime,
                        refreshAfterSec = payment.RefreshAfterSec,
                        autoPaySupported = payment.AutoPaySupported,
                        qrCodeImage = payment.QrCodeImage,
                        tokenPaymentUrl = payment.TokenPaymentUrl
                    }
                });
                if (_paymentCheckout != null)
                {
                    _paymentCheckout.Show(
                        this,
                        payment.DisplayOrderNo,
                        payment.Amount,
                        payment.Total,
                        ticketWithTokenConfirm,
                        "",
                        payment.Status,
                        payment.ExpireTime,
                        0,
                        payment.PaymentParams,
                        tokenConfirmQrPngBytes);
                    // Status polling is scheduled only when the server gave a positive refresh
                    // interval and the order is not already PAID.
                    if (payment.RefreshAfterSec > 0 && !string.Equals(payment.Status, "PAID", StringComparison.OrdinalIgnoreCase))
                        _paymentCheckout.ScheduleStatusRefresh(payment.DisplayOrderNo, payment.RefreshAfterSec);
                }
            }
            catch (Exception ex)
            {
                PostWeb(new { type = "topup-payment", ok = false, message = PublicMessageSanitizer.Sanitize(ex.Message) });
                PostToast("创建充值店员单失败: " + ex.Message, true);
            }
        }

        private void RefreshRoutesUi(bool quiet = true)
        {
            try
            {
                // Profiles are listed by name, and the current name is found by an ordinal id
                // match. With no match, current stays empty.
                var view = _tokenVault.GetView();
                var names = new List<string>();
                string current = "";
                foreach (var profile in view.Profiles)
                {
                    names.Add(profile.name);
                    if (string.Equals(profile.id, view.CurrentId, StringComparison.Ordinal)) current = profile.name;
                }
                PostWeb(new
                {
                    type = "routes",
                    profiles = names.ToArray(),
                    current = current,
                    routes = view.Profiles,
                    currentId = view.CurrentId,
                    officialMode = view.OfficialMode,
                    officialAvailable = view.OfficialAvailable,
                    ccswitchAvailable = view.CcSwitchImportAvailable
                });
                // Quiet refreshes post only the route data. Non-quiet ones also log whether the
                // list is empty or was refreshed.
                if (!quiet)
                {
                    if (view.Profiles.Length == 0)
                    {
                        PostLog("当前还没有 API 令牌，可先点击「导入 API」。", "info");
                    }
                    else
                    {
                        PostLog("令牌列表已刷新。", "info");
                    }
                }
            }
            catch (Exception ex)
            {
                if (!quiet)
                {
                    PostToast(ex.Message, true);
                    PostLog("刷新令牌列表失败: " + ex.Message, "error");
                }
                else
                {
                    // On a quiet failure the page still gets a routes message with an empty list,
                    // so it does not keep stale routes.
                    PostWeb(new { type = "routes", profiles = new string[0], current = "" });
                }
            }
        }

        private async Task DoSelectRouteAsync(Dictionary<string, object> payload)
        {
            string id = Convert.ToString(payload != null && payload.ContainsKey("id") ? payload["id"] : "");
            // An empty or missing id stops with a toast before any switch is attempted.
            if (string.IsNullOrWhiteSpace(id)) { PostToast("令牌 ID 不能为空。", true); return; }
            await _tokenVault.SwitchAsync(id).ConfigureAwait(false);
            RefreshRoutesUi(false);
            PostToast("已切换当前 API 令牌。", false);
            PostLog("已切换到子站令牌: " + id, "ok");
        }

        private async Task DoImportApiAsync()
        {
            // A null stored profile JSON is passed as an empty string.
            string json = _settings.ApiProfilesJson ?? "";
            var result = await _tokenImport.ImportApiAsync(json).ConfigureAwait(false);
            if (result.Ok)
            {
                // The balance is re-posted only when the import returned account balance text.
                if (!string.IsNullOrWhiteSpace(result.AccountBalanceText)) PostBalance();
                PostWeb(new { type = "routes-imported", message = result.Message });
                PostLog(result.Message, "ok");
                RefreshRoutesUi(false);
                PostToast("已导入 " + result.Imported + " 个 API 令牌。", false);
            }
            else
            {
                PostWeb(new { type = "routes-imported", message = result.Message });
                PostLog(result.Message, "warn");
                PostToast(result.Message, true);
            }
        }


        private static string ExtractEmbeddedResource(string resourceName, string fileName)
        {
            // Installers are extracted under
            // LocalApplicationData\CodexLauncher\runtime\installers; the folder is created if
            // missing.
            var baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodexLauncher", "runtime", "installers");
            Directory.CreateDirectory(baseDir);
            var path = Path.Combine(baseDir, fileName);
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null) throw new InvalidOperationException("缺少嵌入资源: " + resourceName);
                var bytes = new byte[stream.Length];
                int read = 0;
                // Stream.Read may return fewer bytes than asked, so it loops until the array is
                // full or the stream ends.
                while (read < bytes.Length)
                {
                    int n = stream.Read(bytes, read, bytes.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                // The file is rewritten only when it is missing or its bytes differ. An unchanged
                // installer is left untouched.
                if (!File.Exists(path) || !System.Linq.Enumerable.SequenceEqual(File.ReadAllBytes(path), bytes))
                {
                    File.WriteAllBytes(path, bytes);
                }
            }
            return path;
        }


        private void PostStep(string id, string state)
        {
            PostWeb(new { type = "step", id = id, state = state });
        }

        /// <summary>
        /// Every progress update is one "progress" web message. A null percent together with
        /// indeterminate lets the page show an indeterminate bar, and done and error close it in
        /// either state.
        /// </summary>
        private void PostProgress(string label, double? percent, string meta, bool indeterminate, bool done = false, bool error = false)
        {
            PostWeb(new
            {
                type = "progress",
                label = label ?? "",
                percent = percent,
                meta = meta ?? "",
                indeterminate = indeterminate,
                done = done,
                error = error
            });
        }

        private async Task DoInstallCodexOnlineAsync()
        {
            // The whole install, including resource extraction, runs on a pool thread. A timeout
            // or start failure throws out of this method instead of reaching the else branch, so
            // it appears only in FireAndForget's log.
            int exitCode = await Task.Run(() =>
            {
                PostProgress("在线安装 Codex", 8, "准备安装环境…", false, false, false);
                PostLog("开始在线安装 Codex…", "info");
                var installer = ExtractEmbeddedResource("install-codex.ps1", "install-codex.ps1");
                var args = "-NoProfile -ExecutionPolicy Bypass -File \"" + installer + "\" -Mode online -SkipPause";
                // 1800 seconds gives the installer up to 30 minutes before it is killed.
                return RunProcessAndWaitWithProgress("powershell.exe", args, 1800, "InstallCodex");
            }).ConfigureAwait(false);

            if (exitCode == 0)
            {
                PostProgress("在线安装 Codex", 100, "安装完成", false, true, false);
                PostStep("InstallCodex", "success");
                PostToast("在线安装完成。", false);
                PostLog("在线安装完成。", "ok");
            }
            else
            {
                PostProgress("在线安装 Codex", 100, "安装失败，请检查 Node/npm/网络", false, true, true);
                PostStep("InstallCodex", "fail");
                PostToast("在线安装失败。", true);
                PostLog("在线安装失败，请检查 Node/npm/网络。", "error");
            }
        }

        private async Task DoInstallCodexOfflineAsync()
        {
            int exitCode = await Task.Run(() =>
            {
                PostProgress("离线补装 Codex", 10, "准备离线安装环境…", false, false, false);
                PostLog("开始离线补装 Codex…", "info");
                var installer = ExtractEmbeddedResource("install-codex.ps1", "install-codex.ps1");
                // Same embedded installer as the online path, started with -Mode offline and the
                // same 30-minute limit.
                var args = "-NoProfile -ExecutionPolicy Bypass -File \"" + installer + "\" -Mode offline -SkipPause";
                return RunProcessAndWaitWithProgress("powershell.exe", args, 1800, "InstallCodex");
            }).ConfigureAwait(false);

            if (exitCode == 0)
            {
                PostProgress("离线补装 Codex", 100, "安装完成", false, true, false);
                PostStep("InstallCodex", "success");
                PostToast("离线补装完成。", false);
                PostLog("离线补装完成。", "ok");
            }
            else
            {
                PostProgress("离线补装 Codex", 100, "安装失败，请检查版本匹配和 Store 缓存 MSIX", false, true, true);
                PostStep("InstallCodex", "fail");
                PostToast("离线补装失败。", true);
                PostLog("离线补装失败，请检查版本匹配和 Store 缓存 MSIX。", "error");
            }
        }

        private int RunProcessAndWaitWithProgress(string fileName, string args, int timeoutSeconds, string stepId)
        {
            // Both streams are redirected and decoded as UTF-8 so the script's non-ASCII output is
            // read correctly. No window is shown.
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            using (var p = Process.Start(psi))
            {
                if (p == null) throw new InvalidOperationException("无法启动进程: " + fileName);
                string errText = "";
                Exception errReadEx = null;
                // Standard error is drained on its own thread. If the child filled the error pipe
                // while this thread waited on standard output, both processes would block.
                var errThread = new Thread(() =>
                {
                    try { errText = p.StandardError.ReadToEnd(); }
                    catch (Exception ex) { errReadEx = ex; }
                });
                errThread.IsBackground = true;
                errThread.Start();
                // A process that stalls with its output open would hold the read loop: end it at the timeout.
                bool timedOut = false;
                // Fires once after timeoutSeconds × 1000 ms (1800 → 1,800,000) because the period
                // is Timeout.Infinite. Killing the process closes its output, so ReadLine returns
                // null and the loop ends.
                var killTimer = new System.Threading.Timer(_ => { timedOut = true; try { p.Kill(); } catch { } }, null, timeoutSeconds * 1000, Timeout.Infinite);
                string line;
                while ((line = p.StandardOutput.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    // "CODEX_PROGRESS|52|Downloading x" splits into three parts. The split limit
                    // of 3 keeps any later '|' inside the message. A missing or non-numeric
                    // percent stays 0. These lines update the bar only and are not logged.
                    if (line.StartsWith("CODEX_PROGRESS|", StringComparison.OrdinalIgnoreCase))
                    {
                        var parts = line.Split(new[] { '|' }, 3);
                        double pct = 0;
                        string meta = "";
                        if (parts.Length >= 2)
                            double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out pct);
                        if (parts.Length >= 3) meta = parts[2];
                        PostProgress("离线安装 Codex", pct, meta, false, false, false);
                        continue;
                    }
                    // PROGRESS lines update the bar and also log their message.
                    if (line.StartsWith("PROGRESS|", StringComparison.OrdinalIgnoreCase))
                    {
                        var parts = line.Split(new[] { '|' }, 3);
                        double pct = 0;
                        string meta = "";
                        if (parts.Length >= 2) double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out pct);
                        if (parts.Length >= 3) meta = parts[2];
                        PostProgress("离线安装 Codex", pct, meta, false, false, false);
                        PostLog(meta, "info");
                    }
                    else
                    {
                        // The first phrase that matches sets the bar. "Downloading:" sets 20
                        // (indeterminate), "Selected package:" sets 15, "Main package:" or any
                        // line containing "Installing" sets 92 (indeterminate), and "Download
                        // dir:" sets 8.
                        PostLog(line, "info");
                        // Stepped / logical progress while waiting for real bytes.
                        if (line.IndexOf("Downloading:", StringComparison.OrdinalIgnoreCase) >= 0)
                            PostProgress("离线安装 Codex", 20, line, true, false, false);
                        else if (line.IndexOf("Selected package:", StringComparison.OrdinalIgnoreCase) >= 0)
                            PostProgress("离线安装 Codex", 15, line, false, false, false);
                        else if (line.IndexOf("Main package:", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 line.IndexOf("Installing", StringComparison.OrdinalIgnoreCase) >= 0)
                            PostProgress("离线安装 Codex", 92, line, true, false, false);
                        else if (line.IndexOf("Download dir:", StringComparison.OrdinalIgnoreCase) >= 0)
                            PostProgress("离线安装 Codex", 8, "查询离线包…", true, false, false);
                    }
                }
                killTimer.Dispose();
                // A timed-out run throws even if the kill already ended it. Otherwise WaitForExit
                // confirms the exit after the output has closed, so ExitCode can be read.
                if (timedOut || !p.WaitForExit(timeoutSeconds * 1000))
                {
                    try { p.Kill(); } catch { }
                    throw new TimeoutException("进程超时: " + fileName);
                }
                // Waits at most 3 seconds for the error reader. Any error text it collected is
                // logged as one error entry.
                try { errThread.Join(3000); } catch { }
                if (errReadEx != null)
                    PostLog("读取错误输出失败: " + errReadEx.Message, "error");
                if (!string.IsNullOrWhiteSpace(errText))
                    PostLog(errText.Trim(), "error");
                return p.ExitCode;
            }
        }

    }
}
