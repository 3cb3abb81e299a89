using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        public static readonly string RepoRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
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
                var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        public static void RegisterCodexStandIn()
        {
            Run("powershell.exe", "-NoProfile -Command \"Add-AppxPackage -Path '" + Path.Combine(RepoRoot, "stubs", "codex-desktop") + "'\"");
        }

        public static void UnregisterCodexStandIn()
        {
            Run("powershell.exe", "-NoProfile -Command \"Get-AppxPackage -Name OpenAI.Codex | ForEach-Object { Remove-AppxPackage -Package $_.PackageFullName }\"");
        }
    }

    // The relay + update API stand-in of stubs/, on 127.0.0.2 and a free port.
    internal sealed class Relay : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();
        public readonly string BaseUrl;

        public Relay(string extraArgs = "")
        {
            var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(TestEnv.RepoRoot, "stubs", "relay_server.py") + "\" --host 127.0.0.2 --port 0 " + extraArgs)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            _process = Process.Start(psi);
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
            var port = WaitForLine(@"listening on 127\.0\.0\.2:(\d+)");
            BaseUrl = "http://127.0.0.2:" + port;
        }

        public string WaitForLine(string pattern)
        {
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
            try { _process.Kill(); _process.WaitForExit(); } catch { }
            _process.Dispose();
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
            Form = new MainForm();
            Form.Show();
            _view = Form.Controls.OfType<WebView2>().Single();
            _posted = _view.Controls.OfType<ListBox>().Single();
        }

        public int Mark()
        {
            Application.DoEvents();
            return _posted.Items.Count;
        }

        public int Send(object message)
        {
            var mark = Mark();
            _view.CoreWebView2.ReceiveFromPage(TestEnv.Json.Serialize(message));
            return mark;
        }

        public Dictionary<string, object> WaitFor(int since, string type, Func<Dictionary<string, object>, bool> match = null, int timeoutMs = 30000)
        {
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < timeoutMs)
            {
                Application.DoEvents();
                for (int i = since; i < _posted.Items.Count; i++)
                {
                    var message = (Dictionary<string, object>)TestEnv.Json.DeserializeObject((string)_posted.Items[i]);
                    if ((string)message["type"] == type && (match == null || match(message))) return message;
                }
                Thread.Sleep(20);
            }
            throw new TimeoutException("no '" + type + "' message; posted: " + string.Join("\n", _posted.Items.Cast<string>().Skip(since)));
        }

        public Dictionary<string, object> WaitForLog(int since, string text, int timeoutMs = 30000)
        {
            return WaitFor(since, "log", m => ((string)m["message"]).Contains(text), timeoutMs);
        }

        public Dictionary<string, object> WaitForToast(int since, string text, int timeoutMs = 30000)
        {
            return WaitFor(since, "toast", m => ((string)m["message"]).Contains(text), timeoutMs);
        }

        public void Dispose()
        {
            Form.Dispose();
            Application.DoEvents();
        }
    }
}
