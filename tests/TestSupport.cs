using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CodexLauncher.Tests
{
    internal static class TestEnv
    {
        /// <summary>
        /// The limit is raised above the serializer's default so that long posted messages or
        /// DevTools replies still deserialize.
        /// </summary>
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// The repo root is taken as four folders above the test binaries' folder.
        /// </summary>
        public static readonly string RepoRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        /// <summary>
        /// This is the profile's real .codex folder, so tests that build a Codex home here delete
        /// and replace it.
        /// </summary>
        public static readonly string CodexHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");

        // A fresh app-data folder (settings, session, token vault) for the launcher about to be created.
        public static string FreshAppData()
        {
            var dir = Path.Combine(Path.GetTempPath(), "codexlink-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("CODEXLINK_TEST_APPDATA", dir);
            return dir;
        }

        public static string Run(string file, string args)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                // Both streams are read to the end before WaitForExit and returned together,
                // stdout first.
                var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        public static void RegisterCodexStandIn()
        {
            Run("powershell.exe", "-NoProfile -Command \"Add-AppxPackage -Path '" + Path.Combine(RepoRoot, "stubs", "codex-desktop") + "'\"");
        }

        public static void KillCodexStandIns()
        {
            foreach (var p in Process.GetProcessesByName("ChatGPT"))
            {
                // Errors are ignored because the process may already have exited; each wait is
                // capped at 5 s.
                try { p.Kill(); p.WaitForExit(5000); } catch { }
                p.Dispose();
            }
        }

        public static void UnregisterCodexStandIn()
        {
            Run("powershell.exe", "-NoProfile -Command \"Get-AppxPackage -Name OpenAI.Codex | ForEach-Object { Remove-AppxPackage -Package $_.PackageFullName }\"");
        }
    }

    // The Codex stand-in's page, read over its DevTools port.
    internal static class DevTools
    {
        public static int CurrentPort()
        {
            // DebugPort is read from the settings file on every call, never cached, so it reflects
            // the current launcher.
            var settings = (Dictionary<string, object>)TestEnv.Json.DeserializeObject(File.ReadAllText(AppPaths.SettingsPath));
            return Convert.ToInt32(settings["DebugPort"]);
        }

        public static string Evaluate(int port, string expression)
        {
            string list;
            using (var web = new WebClient()) list = web.DownloadString("http://127.0.0.1:" + port + "/json");
            // Uses the first target of type page; First() throws if there is none.
            var page = ((object[])TestEnv.Json.DeserializeObject(list)).Cast<Dictionary<string, object>>().First(t => (string)t["type"] == "page");
            using (var socket = new ClientWebSocket())
            {
                socket.ConnectAsync(new Uri((string)page["webSocketDebuggerUrl"]), CancellationToken.None).Wait();
                // One request per socket, so the fixed id 1 identifies its reply.
                var request = TestEnv.Json.Serialize(new { id = 1, method = "Runtime.evaluate", @params = new { expression = expression, returnByValue = true } });
                socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(request)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                var buffer = new byte[65536];
                // Messages without id 1, such as events, are skipped until the reply arrives.
                while (true)
                {
                    var text = new StringBuilder();
                    WebSocketReceiveResult received;
                    do
                    {
                        // Frames are appended until EndOfMessage because a reply may be larger
                        // than the 64 KiB buffer.
                        received = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                        text.Append(Encoding.UTF8.GetString(buffer, 0, received.Count));
                    }
                    while (!received.EndOfMessage);
                    var reply = (Dictionary<string, object>)TestEnv.Json.DeserializeObject(text.ToString());
                    if (reply.ContainsKey("id") && Convert.ToInt32(reply["id"]) == 1)
                    {
                        var result = (Dictionary<string, object>)((Dictionary<string, object>)reply["result"])["result"];
                        // A result with no value, for example undefined, comes back as "".
                        return result.ContainsKey("value") ? Convert.ToString(result["value"]) : "";
                    }
                }
            }
        }

        public static string WaitForText(int port, string expression, string expected, int timeoutMs = 30000)
        {
            var clock = Stopwatch.StartNew();
            string last = "";
            while (clock.ElapsedMilliseconds < timeoutMs)
            {
                // Failures while the page or port is not ready are swallowed and retried. last
                // keeps the previous text for the timeout message.
                try { last = Evaluate(port, expression); } catch { }
                if (last.Contains(expected)) return last;
                Thread.Sleep(200);
            }
            throw new TimeoutException("page text never held '" + expected + "': " + last);
        }
    }

    // The relay + update API stand-in of stubs/, on 127.0.0.2 and a free port.
    internal sealed class Relay : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();
        public readonly string BaseUrl;

        public Relay(string extraArgs = "", int port = 0)
        {
            // Port 0 lets the script choose a free port, and the real port is read back from its
            // "listening on" line.
            var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(TestEnv.RepoRoot, "stubs", "relay_server.py") + "\" --host 127.0.0.2 --port " + port + " " + extraArgs)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            _process = Process.Start(psi);
            // The handler runs on another thread, so the list is only touched under its lock.
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
            // Blocks until that line appears, for at most 200 × 50 ms = 10 s.
            Port = int.Parse(WaitForLine(@"listening on 127\.0\.0\.2:(\d+)"));
            BaseUrl = "http://127.0.0.2:" + Port;
        }

        public readonly int Port;

        public string Post(string path, string bearer, object body)
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
            {
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                web.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearer;
                return web.UploadString(BaseUrl + path, TestEnv.Json.Serialize(body));
            }
        }

        public string WaitForLine(string pattern)
        {
            // Each pass rescans every line seen so far and returns group 1 of the first match.
            for (int i = 0; i < 200; i++)
            {
                lock (_lines)
                {
                    foreach (var line in _lines)
                    {
                        var m = Regex.Match(line, pattern);
                        if (m.Success) return m.Groups[1].Value;
                    }
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("relay stand-in printed no line matching " + pattern);
        }

        public void Dispose()
        {
            // Errors are ignored because the script may already have exited.
            try { _process.Kill(); _process.WaitForExit(); } catch { }
            _process.Dispose();
        }
    }

    // MainForm as the program builds it, driven through the WebView2 stand-in: page messages in, posted messages out.
    // One UI thread with its own message loop for every launcher, as Program.Main runs the form under Application.Run.
    internal static class UiThread
    {
        /// <summary>
        /// Created once, on first use, and shared by every launcher in the run.
        /// </summary>
        private static readonly Form Host = Start();

        private static Form Start()
        {
            Form host = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                host = new Form();
                // Reading Handle creates the window, so Invoke works as soon as ready is set, even
                // before Application.Run starts pumping.
                var handle = host.Handle;
                ready.Set();
                // Application.Run with no form keeps the loop alive for the rest of the run.
                // Because the thread is a background thread, it does not hold the process open.
                Application.Run();
            }) { IsBackground = true };
            // WinForms and WebView2 controls need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return host;
        }

        public static T Run<T>(Func<T> work)
        {
            // Blocks until work has run on the UI thread, and exceptions thrown there surface to
            // the caller.
            return (T)Host.Invoke(work);
        }
    }

    // MainForm as the program builds it, driven through the WebView2 stand-in: page messages in, posted messages out.
    internal sealed class Launcher : IDisposable
    {
        public readonly MainForm Form;
        private readonly WebView2 _view;
        private readonly ListBox _posted;

        public Launcher()
        {
            Form = UiThread.Run(() =>
            {
                var form = new MainForm();
                form.Show();
                return form;
            });
            // Single() throws unless the form holds exactly one WebView2, which in turn holds
            // exactly one ListBox.
            _view = Form.Controls.OfType<WebView2>().Single();
            // The list collects every message the form posted, in order, and indexes into it serve
            // as marks.
            _posted = _view.Controls.OfType<ListBox>().Single();
        }

        private string[] Posted()
        {
            return UiThread.Run(() => _posted.Items.Cast<string>().ToArray());
        }

        /// <summary>
        /// A mark is the count of messages posted so far, so WaitFor from it sees only later
        /// messages.
        /// </summary>
        public int Mark()
        {
            return Posted().Length;
        }

        // Sends a page message; one refused because the previous operation is still finishing is sent again, as a user would.
        public int Send(object message, bool retry = true)
        {
            var clock = Stopwatch.StartNew();
            while (true)
            {
                // The count is taken and the message delivered in one UI call, so no posted
                // message falls between them.
                var mark = UiThread.Run(() =>
                {
                    var count = _posted.Items.Count;
                    _view.CoreWebView2.ReceiveFromPage(TestEnv.Json.Serialize(message));
                    return count;
                });
                var refused = Posted().Skip(mark).Any(m => m.Contains("正在执行另一个操作，请等待完成。"));
                // Retrying stops after 30 s, and the last mark is returned.
                if (!refused || !retry || clock.ElapsedMilliseconds > 30000) return mark;
                Thread.Sleep(300);
            }
        }

        public Dictionary<string, object> WaitFor(int since, string type, Func<Dictionary<string, object>, bool> match = null, int timeoutMs = 30000)
        {
            var clock = Stopwatch.StartNew();
            string[] posted;
            do
            {
                posted = Posted();
                for (int i = since; i < posted.Length; i++)
                {
                    var message = (Dictionary<string, object>)TestEnv.Json.DeserializeObject(posted[i]);
                    // Returns the first match at or after since.
                    if ((string)message["type"] == type && (match == null || match(message))) return message;
                }
                Thread.Sleep(20);
            }
            while (clock.ElapsedMilliseconds < timeoutMs);
            // For context, the error lists messages starting up to 40 before since.
            throw new TimeoutException("no '" + type + "' message; posted: " + string.Join("\n", posted.Skip(Math.Max(0, since - 40))));
        }

        public Dictionary<string, object> WaitForLog(int since, string text, int timeoutMs = 30000)
        {
            return WaitFor(since, "log", m => ((string)m["message"]).Contains(text), timeoutMs);
        }

        public Dictionary<string, object> WaitForToast(int since, string text, int timeoutMs = 30000)
        {
            return WaitFor(since, "toast", m => ((string)m["message"]).Contains(text), timeoutMs);
        }

        public Dictionary<string, object> Login(Relay relay, string username = "alice", string password = "password123")
        {
            var mark = Send(new { action = "login", baseUrl = relay.BaseUrl, username = username, password = password, remember = true });
            return WaitFor(mark, "balance", m => (bool)m["loggedIn"]);
        }

        public Dictionary<string, object> ImportApi()
        {
            var mark = Send(new { action = "import-api" });
            WaitForToast(mark, "API 已加密保存到 CodexLink");
            // The wait ends only on a routes message listing at least 8 profiles.
            return WaitFor(mark, "routes", m => ((object[])m["profiles"]).Length >= 8);
        }

        public void Dispose()
        {
            // A disposed form's injector would otherwise keep reconnecting to the next test's Codex.
            var mark = Send(new { action = "stop-inject" });
            // A missing status within 10 s is ignored, so the form is still disposed.
            try { WaitFor(mark, "status", m => (string)m["status"] == "已断开注入", 10000); }
            catch (TimeoutException) { }
            UiThread.Run(() =>
            {
                Form.Dispose();
                return 0;
            });
        }
    }
}
