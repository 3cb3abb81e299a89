using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CodexLauncher
{
    internal sealed class CdpInjectorService
    {
        private const int PanelIntervalMilliseconds = 3000;
        private const int CommandTimeoutMilliseconds = 10000;

        private readonly AccountService _account;
        private readonly Action<string, string> _log;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
        private readonly HttpClient _http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(3) };
        private readonly object _gate = new object();
        private readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> _pending = new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        private readonly SemaphoreSlim _sendGate = new SemaphoreSlim(1, 1);
        private TaskCompletionSource<bool> _ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private CancellationTokenSource _cts;
        private Task _loop;
        private string _script = "";
        private string _status = "未连接";
        private string _lastConnectionError = "";
        private bool _connectedThisRun;
        private int _nextId;

        public CdpInjectorService(AccountService account, Action<string, string> log)
        {
            _account = account;
            _log = log;
        }

        public event Action<string> StatusChanged;

        public string Status
        {
            get { return _status; }
        }

        public string LastConnectionError
        {
            get { return _lastConnectionError; }
        }

        public void SetInjectScript(string script)
        {
            _script = script ?? "";
        }

        public async Task StartAsync(int port)
        {
            if (_loop != null)
            {
                await StopAsync().ConfigureAwait(false);
            }
            CancellationTokenSource cts = new CancellationTokenSource();
            lock (_gate)
            {
                _cts = cts;
                _ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _lastConnectionError = "";
                _connectedThisRun = false;
                _loop = Task.Run(() => RunAsync(port, cts.Token));
            }
            SetStatus("正在连接 Codex…");
            _log("正在等待 Codex 调试端口 " + port + "…", "info");
        }

        public async Task<bool> WaitUntilReadyAsync(int timeoutMilliseconds)
        {
            Task<bool> ready;
            lock (_gate)
            {
                ready = _ready.Task;
            }
            Task finished = await Task.WhenAny(ready, Task.Delay(Math.Max(0, timeoutMilliseconds))).ConfigureAwait(false);
            return finished == ready && ready.Result;
        }

        public async Task StopAsync()
        {
            CancellationTokenSource cts;
            Task loop;
            lock (_gate)
            {
                cts = _cts;
                loop = _loop;
                _cts = null;
                _loop = null;
                _ready.TrySetResult(false);
                _ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _ready.SetResult(false);
            }
            if (cts != null)
            {
                cts.Cancel();
                // Mono's ClientWebSocket does not always end a pending connect or receive on cancel/abort; don't wait on it forever.
                await Task.WhenAny(loop, Task.Delay(5000)).ConfigureAwait(false);
            }
            SetStatus(_connectedThisRun ? "已断开" : "未连接");
        }

        private async Task RunAsync(int port, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    string socketUrl = await FindPageSocketUrlAsync(port, token).ConfigureAwait(false);
                    if (socketUrl != null)
                    {
                        await ConnectAndServeAsync(socketUrl, token).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    if (token.IsCancellationRequested) break;
                    _lastConnectionError = "连接调试通道失败：" + ex.Message;
                }
                if (token.IsCancellationRequested) break;
                try
                {
                    await Task.Delay(1000, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        private async Task<string> FindPageSocketUrlAsync(int port, CancellationToken token)
        {
            string text;
            try
            {
                using (HttpResponseMessage response = await _http.GetAsync("http://127.0.0.1:" + port + "/json", token).ConfigureAwait(false))
                {
                    text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                if (!token.IsCancellationRequested) _lastConnectionError = "调试端口无响应";
                return null;
            }
            object[] targets = _json.DeserializeObject(text) as object[];
            if (targets != null)
            {
                foreach (Dictionary<string, object> target in targets.OfType<Dictionary<string, object>>())
                {
                    if (GetString(target, "type") == "page" && GetString(target, "webSocketDebuggerUrl") != "")
                    {
                        return GetString(target, "webSocketDebuggerUrl");
                    }
                }
            }
            _lastConnectionError = "未找到 Codex 页面";
            return null;
        }

        private async Task ConnectAndServeAsync(string socketUrl, CancellationToken token)
        {
            using (ClientWebSocket socket = new ClientWebSocket())
            {
                await socket.ConnectAsync(new Uri(socketUrl), token).ConfigureAwait(false);
                Task reader = ReadLoopAsync(socket);
                try
                {
                    string script = _script;
                    await SendAsync(socket, "Page.enable", new Dictionary<string, object>(), token).ConfigureAwait(false);
                    await SendAsync(socket, "Page.addScriptToEvaluateOnNewDocument", new Dictionary<string, object> { { "source", script } }, token).ConfigureAwait(false);
                    Dictionary<string, object> evaluated = await SendAsync(socket, "Runtime.evaluate", new Dictionary<string, object> { { "expression", script } }, token).ConfigureAwait(false);
                    if (evaluated.ContainsKey("exceptionDetails"))
                    {
                        _log("注入脚本执行出错：" + _json.Serialize(evaluated["exceptionDetails"]), "warn");
                    }
                    lock (_gate)
                    {
                        _connectedThisRun = true;
                        _ready.TrySetResult(true);
                    }
                    SetStatus("已注入");
                    _log("已连接 Codex 并完成脚本注入。", "ok");

                    while (!reader.IsCompleted && !token.IsCancellationRequested)
                    {
                        await UpdatePanelAsync(socket, token).ConfigureAwait(false);
                        await Task.WhenAny(reader, Task.Delay(PanelIntervalMilliseconds, token)).ConfigureAwait(false);
                    }
                }
                finally
                {
                    if (socket.State == WebSocketState.Open)
                    {
                        try
                        {
                            using (CancellationTokenSource closeTimeout = new CancellationTokenSource(2000))
                            {
                                await Task.WhenAny(socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", closeTimeout.Token), Task.Delay(2000)).ConfigureAwait(false);
                            }
                            await Task.WhenAny(reader, Task.Delay(2000)).ConfigureAwait(false);
                        }
                        catch
                        {
                        }
                    }
                    socket.Abort();
                    await Task.WhenAny(reader, Task.Delay(2000)).ConfigureAwait(false);
                }
            }

            if (!token.IsCancellationRequested)
            {
                lock (_gate)
                {
                    if (_ready.Task.IsCompleted) _ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                }
                _lastConnectionError = "调试连接已断开";
                if (Status == "已注入")
                {
                    SetStatus("已断开");
                    _log("与 Codex 的调试连接已断开，正在尝试重新连接…", "warn");
                }
            }
        }

        private async Task ReadLoopAsync(ClientWebSocket socket)
        {
            byte[] buffer = new byte[16384];
            try
            {
                while (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseSent)
                {
                    using (MemoryStream message = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                            if (result.MessageType == WebSocketMessageType.Close) return;
                            message.Write(buffer, 0, result.Count);
                        }
                        while (!result.EndOfMessage);
                        Dictionary<string, object> parsed = _json.DeserializeObject(Encoding.UTF8.GetString(message.ToArray())) as Dictionary<string, object>;
                        if (parsed == null || !parsed.ContainsKey("id")) continue;
                        TaskCompletionSource<Dictionary<string, object>> waiter;
                        lock (_gate)
                        {
                            int id = Convert.ToInt32(parsed["id"]);
                            if (!_pending.TryGetValue(id, out waiter)) continue;
                            _pending.Remove(id);
                        }
                        waiter.TrySetResult(parsed);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                lock (_gate)
                {
                    foreach (TaskCompletionSource<Dictionary<string, object>> waiter in _pending.Values)
                    {
                        waiter.TrySetException(new InvalidOperationException("调试连接已关闭"));
                    }
                    _pending.Clear();
                }
            }
        }

        private async Task<Dictionary<string, object>> SendAsync(ClientWebSocket socket, string method, Dictionary<string, object> parameters, CancellationToken token)
        {
            TaskCompletionSource<Dictionary<string, object>> waiter = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            int id;
            lock (_gate)
            {
                id = ++_nextId;
                _pending[id] = waiter;
            }
            try
            {
                string text = _json.Serialize(new Dictionary<string, object> { { "id", id }, { "method", method }, { "params", parameters } });
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                await _sendGate.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, token).ConfigureAwait(false);
                }
                finally
                {
                    _sendGate.Release();
                }
                Task finished = await Task.WhenAny(waiter.Task, Task.Delay(CommandTimeoutMilliseconds, token)).ConfigureAwait(false);
                if (finished != waiter.Task)
                {
                    token.ThrowIfCancellationRequested();
                    throw new TimeoutException(method + " 无响应");
                }
            }
            finally
            {
                lock (_gate)
                {
                    _pending.Remove(id);
                }
            }
            Dictionary<string, object> response = await waiter.Task.ConfigureAwait(false);
            if (response.ContainsKey("error"))
            {
                throw new InvalidOperationException(method + " 失败：" + GetString(response["error"] as Dictionary<string, object>, "message"));
            }
            return response.ContainsKey("result") ? (response["result"] as Dictionary<string, object> ?? new Dictionary<string, object>()) : new Dictionary<string, object>();
        }

        private async Task UpdatePanelAsync(ClientWebSocket socket, CancellationToken token)
        {
            try
            {
                if (_account.State.LoggedIn)
                {
                    try
                    {
                        await _account.RefreshBalanceIfStaleAsync(15000).ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }
                List<Dictionary<string, object>> logs = await _account.PollRecentUsageLogsAsync(600).ConfigureAwait(false);
                List<Dictionary<string, object>> usage = logs
                    .OrderByDescending(entry => entry.ContainsKey("created_at") ? Convert.ToInt64(entry["created_at"]) : 0L)
                    .Take(8)
                    .ToList();
                Dictionary<string, object> data = new Dictionary<string, object>
                {
                    { "balance", _account.BalancePayload() },
                    { "usage", usage }
                };
                string expression = "window.__codexLinkUpdate && window.__codexLinkUpdate(" + _json.Serialize(data) + ")";
                await SendAsync(socket, "Runtime.evaluate", new Dictionary<string, object> { { "expression", expression } }, token).ConfigureAwait(false);
            }
            catch
            {
            }
        }

        private void SetStatus(string status)
        {
            lock (_gate)
            {
                if (_status == status) return;
                _status = status;
            }
            Action<string> handler = StatusChanged;
            if (handler != null) handler(status);
        }

        private static string GetString(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return "";
            return Convert.ToString(d[key]);
        }
    }
}
