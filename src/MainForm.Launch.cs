using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CodexLauncher
{
    internal sealed partial class MainForm : Form
    {
        private async Task HandleLaunchCodexAsync(
            bool restart,
            ConversationOperationLease operationLease = null,
            bool alreadyStopped = false,
            CodexProcessService.CodexInstallInfo resolvedInstall = null)
        {
            ConversationOperationLease ownedLease = null;
            try
            {
                if (operationLease == null)
                    ownedLease = _conversationHistory.AcquireExclusiveOperation();
                else
                    operationLease.EnsureOwnedBy(_conversationHistory);

                // 端口占用时自动切换；既有 Codex 会话需要重启才能连上调试端口
                var debugPort = _settings.DebugPort;
                if (debugPort <= 0 || debugPort > 65535)
                    debugPort = 9230;

                if (!_account.State.LoggedIn)
                    PostLog("提示：当前未登录，注入后可显示 Token，但扣费/余额需登录后才准确。", "info");

                PostStatus(restart ? "正在重启…" : "正在启动…");
                var injectBundle = BuildInjectBundle();
                _injector.SetInjectScript(injectBundle);

                var info = resolvedInstall ?? await Task.Run(() => _codex.FindInstall()).ConfigureAwait(false);

                if (!alreadyStopped)
                {
                    await _injector.StopAsync().ConfigureAwait(false);
                    await Task.Run(() => _codex.Stop(Lang.IsEnglish ? "launch refresh" : "启动刷新止损")).ConfigureAwait(false);
                }

                if (!alreadyStopped) _tokenVault.EnsureCurrentConfiguration();

                try
                {
                    await _conversationHistory.SynchronizeSidebarForCurrentProviderAsync(
                        null,
                        CancellationToken.None,
                        operationLease ?? ownedLease).ConfigureAwait(false);
                }
                catch { }

                var selectedDebugPort = CodexProcessService.SelectAvailableDebugPort(debugPort);
                if (selectedDebugPort != debugPort)
                    PostLog("默认连接通道不可用，已自动选择可用通道。", "info");
                _settings.DebugPort = selectedDebugPort;
                SaveSettings();

                PostLog((restart ? "正在重启" : "正在启动") + " Codex…", "info");
                string apiKey = null;
                try
                {
                    var authFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex", "auth.json");
                    if (File.Exists(authFile))
                    {
                        var serializer = new JavaScriptSerializer();
                        var auth = serializer.DeserializeObject(File.ReadAllText(authFile, Encoding.UTF8)) as Dictionary<string, object>;
                        if (auth != null && auth.ContainsKey("OPENAI_API_KEY"))
                            apiKey = Convert.ToString(auth["OPENAI_API_KEY"]);
                    }
                }
                catch { }

                LaunchCodexForInjection(info, selectedDebugPort, apiKey);
                await _injector.StartAsync(selectedDebugPort).ConfigureAwait(false);

                var readyTimeoutMs = restart && _codex.LastLaunchUsedAppIdentity ? 6000 : 30000;
                var ready = await _injector.WaitUntilReadyAsync(readyTimeoutMs).ConfigureAwait(false);
                if (!ready && restart)
                {
                    var debugError = string.IsNullOrWhiteSpace(_injector.LastConnectionError) ? "未检测到调试端口" : _injector.LastConnectionError;
                    PostStatus("正在自动重新启动…");
                    PostLog("首次重启未建立 DevTools 通道（" + debugError + "），正在自动关闭残留实例并重试。", "info");
                    await _injector.StopAsync().ConfigureAwait(false);
                    await Task.Run(() => _codex.Stop(Lang.IsEnglish ? "restart DevTools retry" : "重启 DevTools 重试止损")).ConfigureAwait(false);
                    var retryDebugPort = CodexProcessService.SelectAvailableDebugPort(debugPort);
                    if (retryDebugPort != selectedDebugPort)
                        PostLog("自动重启已重新选择可用连接通道。", "info");
                    selectedDebugPort = retryDebugPort;
                    _settings.DebugPort = selectedDebugPort;
                    SaveSettings();
                    LaunchCodexForInjection(info, selectedDebugPort, apiKey);
                    await _injector.StartAsync(selectedDebugPort).ConfigureAwait(false);
                    ready = await _injector.WaitUntilReadyAsync(30000).ConfigureAwait(false);
                }
                if (!ready)
                {
                    var debugError = string.IsNullOrWhiteSpace(_injector.LastConnectionError) ? "未检测到调试端口" : _injector.LastConnectionError;
                    await _injector.StopAsync().ConfigureAwait(false);
                    throw new InvalidOperationException("Codex 已打开，但 DevTools 调试通道未就绪（" + debugError + "）。自动重启未能恢复，请退出 Codex 后重试。");
                }
                PostStatus(_injector.Status);
                PostToast("Codex 已启动并完成注入", false);
            }
            catch (Exception ex) { PostStatus("启动失败"); PostToast(ex.Message, true); PostLog("启动失败: " + ex.Message, "error"); }
            finally
            {
                if (ownedLease != null) ownedLease.Dispose();
            }
        }

        private async Task HandleDisconnectAsync()
        {
                await _injector.StopAsync();
                PostStatus("已断开注入");
                PostLog("已断开 CDP 注入连接（Codex 进程未强制结束）。", "info");
        }

        private async Task CheckForUpdatesAsync(bool manual)
        {
            if (_updateCheckRunning)
            {
                if (manual) PostToast("正在检查更新…", false);
                return;
            }
            _updateCheckRunning = true;
            if (manual) PostToast("正在检查更新…", false);
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(12) })
                {
                    client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "CodexLink/1.7");
                    client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/vnd.github+json");
                    var apiUrl = Environment.GetEnvironmentVariable("CODEXLINK_UPDATE_API_URL");
                    if (string.IsNullOrWhiteSpace(apiUrl)) apiUrl = LatestReleaseApiUrl;
                    var json = await client.GetStringAsync(apiUrl).ConfigureAwait(false);
                    var release = _json.DeserializeObject(json) as Dictionary<string, object>;
                    if (release == null) throw new InvalidOperationException("更新信息格式无效");
                    var tag = GetDictionaryString(release, "tag_name");
                    var latest = ParseReleaseVersion(tag);
                    var current = ParseReleaseVersion(Program.AppVersion);
                    if (latest == null || current == null) throw new InvalidOperationException("版本号格式无效");
                    if (latest <= current)
                    {
                        _availableUpdate = null;
                        PostLog("更新检查完成：当前已是最新版本 v1.7。", "info");
                        if (manual) PostToast("当前已是最新版本 v1.7", false);
                        return;
                    }

                    var notes = GetDictionaryString(release, "body");
                    if (notes.Length > 900) notes = notes.Substring(0, 900).TrimEnd() + "…";
                    _availableUpdate = new UpdateInfo
                    {
                        Version = latest.ToString(),
                        Title = GetDictionaryString(release, "name"),
                        Notes = notes,
                        DownloadUrl = OfficialDownloadPageUrl
                    };
                    PostWeb(new
                    {
                        type = "update-available",
                        currentVersion = Program.AppVersion,
                        version = _availableUpdate.Version,
                        title = _availableUpdate.Title,
                        notes = _availableUpdate.Notes,
                        downloadUrl = _availableUpdate.DownloadUrl
                    });
                    PostLog("发现新版本 v" + _availableUpdate.Version + "。", "ok");
                }
            }
            catch (Exception ex)
            {
                PostLog("检查更新失败: " + ex.Message, "error");
                if (manual) PostToast("检查更新失败，请稍后重试", true);
            }
            finally
            {
                _updateCheckRunning = false;
            }
        }
    }

    internal sealed class TokenProfileRecord
    {
        public string Id = "";
        public string Name = "";
        public string Source = "";
        public string SourceId = "";
        public string EndpointUrl = "";
        public string Model = "";
        public string ReasoningEffort = "";
        public string ApiKey = "";
    }

    internal sealed class TokenProfileView
    {
        public string id = "";
        public string name = "";
        public string source = "";
    }

    internal sealed class TokenVaultView
    {
        public bool OfficialMode;
        public bool OfficialAvailable;
        public bool CcSwitchImportAvailable;
        public TokenProfileView[] Profiles = new TokenProfileView[0];
        public string CurrentId = "";
    }

    internal sealed class TokenImportSummary
    {
        public int Imported;
        public int Skipped;
    }

    internal sealed class TokenVaultState
    {
        public int SchemaVersion = 2;
        public bool OfficialMode;
        public bool MigrationCompleted;
        public bool RetiredProfileNeedsReplacement;
        public List<TokenProfileRecord> Profiles = new List<TokenProfileRecord>();
        public string CurrentProfileId = "";
        public string LastApiProfileId = "";
        public string OfficialAuthBase64 = "";
    }
}
