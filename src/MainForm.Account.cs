using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Color = System.Drawing.Color;
using Path = System.IO.Path;
using Timer = System.Windows.Forms.Timer;

namespace CodexLauncher
{
    internal sealed partial class MainForm : Form
    {
        private async void InitializeWebView()
        {
            _webView = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(_webView);
            var userDataFolder = Path.Combine(AppPaths.LocalRoot, "WebView2");
            Directory.CreateDirectory(userDataFolder);
            _webEnvironment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            await _webView.EnsureCoreWebView2Async(_webEnvironment);
            try { _webView.DefaultBackgroundColor = Color.FromArgb(238, 243, 249); } catch { }
            _webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            _webView.CoreWebView2.Settings.IsZoomControlEnabled = true;
            _webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = true;
            _webView.CoreWebView2.WebMessageReceived += HandleWebMessage;
            var html = ReadEmbeddedText("launcher-ui.html");
            _webView.CoreWebView2.NavigateToString(html);
            _balanceTimer = new Timer { Interval = 15000 };
            _balanceTimer.Tick += OnBalanceTimerTick;
            _balanceTimer.Start();
        }

        private async Task HandleLauncherActionAsync(string action, Func<Task> operation)
        {
            if (Interlocked.CompareExchange(ref _launcherOperationActive, 1, 0) != 0) { PostToast("正在处理，请稍候。", false); return; }
            PostWeb(new { type = "launcher-operation", active = true, action });
            var clock = Stopwatch.StartNew();
            try { await Task.Run(operation).ConfigureAwait(false); }
            finally { RefreshRoutesUi(true); Interlocked.Exchange(ref _launcherOperationActive, 0); PostWeb(new { type = "launcher-operation", active = false, action }); PostLog("操作处理耗时 " + clock.Elapsed.TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture) + " 秒。", "info"); }
        }

        private async Task HandleRegisterAsync(Dictionary<string, object> payload)
        {
            try
            {
                var baseUrl = GetPayloadString(payload, "baseUrl", _settings.BaseUrl); var username = GetPayloadString(payload, "username", ""); var password = GetPayloadString(payload, "password", ""); var email = GetPayloadString(payload, "email", ""); var code = GetPayloadString(payload, "verificationCode", ""); var aff = GetPayloadString(payload, "affCode", "");
                _settings.BaseUrl = baseUrl; _settings.Username = username; if (_settings.RememberPassword) _settings.PasswordProtected = DpapiStore.Protect(password ?? ""); SaveSettings();
                PostLog("正在注册账号。", "info");
                await _account.RegisterAsync(baseUrl, username, password, email, code, aff).ConfigureAwait(false);
                PostWeb(new { type = "register-ok", username, password }); PostBalance(); PostToast("注册成功，已自动登录", false); PostLog("注册成功并已登录。", "ok");
                try { await _account.RefreshBalanceAsync(); PostBalance(); } catch (Exception ex) { PostLog("注册登录成功，但余额刷新失败：" + PublicMessageSanitizer.ToChinese(ex.Message), "error"); }
            }
            catch (Exception ex) { var msg = PublicMessageSanitizer.ToChinese(ex.Message); PostToast(msg, true); PostLog("注册失败：" + msg, "error"); }
        }

        private async Task HandleLoginAsync(Dictionary<string, object> payload)
        {
            try
            {
                var baseUrl = GetPayloadString(payload, "baseUrl", _settings.BaseUrl); var username = GetPayloadString(payload, "username", _settings.Username); var password = GetPayloadString(payload, "password", ""); var port = GetPayloadInt(payload, "debugPort", _settings.DebugPort);
                _settings.BaseUrl = baseUrl; _settings.Username = username; _settings.DebugPort = port; if (_settings.RememberPassword) _settings.PasswordProtected = DpapiStore.Protect(password ?? ""); SaveSettings();
                PostLog("正在登录。", "info");
                await _account.LoginAsync(baseUrl, username, password);
                PostBalance(); PostToast("登录成功", false); PostLog("登录成功。", "ok");
                try { await _account.RefreshBalanceAsync(); PostBalance(); PostLog("余额已刷新：" + _account.State.BalanceText, "ok"); } catch (Exception ex) { PostLog("登录成功，但余额刷新失败：" + PublicMessageSanitizer.ToChinese(ex.Message), "error"); }
            }
            catch (Exception ex) { var msg = PublicMessageSanitizer.ToChinese(ex.Message); PostToast(msg, true); PostLog("登录失败：" + msg, "error"); }
        }

        private async Task HandleSendEmailCodeAsync(Dictionary<string, object> payload)
        {
            try { var baseUrl = GetPayloadString(payload, "baseUrl", _settings.BaseUrl); var email = GetPayloadString(payload, "email", ""); PostLog("正在发送邮箱验证码。", "info"); await _account.SendEmailCodeAsync(baseUrl, email).ConfigureAwait(false); PostToast("验证码已发送，请查收邮箱", false); PostLog("验证码已发送。", "ok"); }
            catch (Exception ex) { var msg = PublicMessageSanitizer.ToChinese(ex.Message); PostToast(msg, true); PostLog("发送验证码失败：" + msg, "error"); }
        }

        private async Task HandleRefreshBalanceAsync(bool interactive)
        {
            try { await _account.RefreshBalanceAsync(); PostBalance(); PostLog("余额已刷新：" + _account.State.BalanceText, "ok"); }
            catch (Exception ex) { var msg = PublicMessageSanitizer.ToChinese(ex.Message); if (interactive) PostToast(msg, true); PostLog("刷新余额失败：" + msg, "error"); }
        }

        private async Task HandleTopupInfoAsync()
        {
            try { var info = await _account.GetTopupInfoAsync().ConfigureAwait(false); PostWeb(new { type = "topup-info", info }); }
            catch (Exception ex) { PostWeb(new { type = "topup-error", stage = "load", message = PublicMessageSanitizer.ToChinese(ex.Message) }); PostToast(ex.Message, true); }
        }

        private async Task HandleTopupAmountAsync(Dictionary<string, object> payload)
        {
            var amount = GetPayloadInt(payload, "amount", 0);
            var method = GetPayloadString(payload, "paymentMethod", "");
            try { var calc = await _account.CalculateTopupAmountAsync(amount).ConfigureAwait(false); PostWeb(new { type = "topup-amount", amount, paymentMethod = method, calc }); }
            catch { PostWeb(new { type = "topup-error", stage = "calculate", amount, paymentMethod = method }); }
        }
    }
}
