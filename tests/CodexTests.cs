using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace CodexLauncher.Tests
{
    public class CodexTests
    {
        /// <summary>
        /// The expression yields an empty string while the panel element is absent, so WaitForText
        /// keeps polling until the panel appears instead of failing on a script error.
        /// </summary>
        private const string PanelText = "document.getElementById('codexlink-panel') ? document.getElementById('codexlink-panel').innerText : ''";

        /// <summary>
        /// Sorted so that two snapshots compare element by element, because Assert.Equal on arrays
        /// also checks order.
        /// </summary>
        private static int[] CodexProcessIds()
        {
            return Process.GetProcessesByName("ChatGPT").Select(p => p.Id).OrderBy(id => id).ToArray();
        }

        [Fact]
        public void StartRestartAndDisconnectDriveTheCodexStandIn()
        {
            TestEnv.FreshAppData();
            TestEnv.RegisterCodexStandIn();
            using (var launcher = new Launcher())
            {
                try
                {
                    var mark = launcher.Send(new { action = "start-codex" });
                    launcher.WaitForToast(mark, "Codex 已启动并完成注入", 60000);
                    Assert.Equal("已注入", launcher.WaitFor(mark, "status", m => (string)m["status"] == "已注入")["status"]);
                    Assert.Equal("function", DevTools.Evaluate(DevTools.CurrentPort(), "typeof window.__codexLinkUpdate"));
                    var first = CodexProcessIds();
                    Assert.Single(first);

                    mark = launcher.Send(new { action = "restart-codex" });
                    launcher.WaitForToast(mark, "Codex 已启动并完成注入", 60000);
                    var second = CodexProcessIds();
                    Assert.Single(second);
                    // A restart has to replace the process, so the single process id must differ
                    // from the one taken after start.
                    Assert.NotEqual(first[0], second[0]);

                    mark = launcher.Send(new { action = "stop-inject" });
                    launcher.WaitFor(mark, "status", m => (string)m["status"] == "已断开注入");
                    // Disconnecting the injection must leave the running process alone, so the id
                    // set stays the same as after the restart.
                    Assert.Equal(second, CodexProcessIds());
                }
                finally
                {
                    // Runs whether or not the test passed, so the next test starts with no process
                    // of that name left over.
                    TestEnv.KillCodexStandIns();
                }
            }
        }

        [Fact]
        public void StartCodexWithoutAnInstalledPackageFails()
        {
            TestEnv.FreshAppData();
            TestEnv.UnregisterCodexStandIn();
            try
            {
                using (var launcher = new Launcher())
                {
                    var mark = launcher.Send(new { action = "start-codex" });
                    launcher.WaitForToast(mark, "ChatGPT/Codex is not installed.", 60000);
                    launcher.WaitFor(mark, "status", m => (string)m["status"] == "启动失败");
                    Assert.Empty(CodexProcessIds());
                }
            }
            finally
            {
                // Re-registered in finally so that later tests find the package installed again
                // even when this one fails.
                TestEnv.RegisterCodexStandIn();
            }
        }

        [Fact]
        public void ThePanelShowsRecentRequestCostsAndTheBalanceThenLoggedOut()
        {
            TestEnv.FreshAppData();
            TestEnv.RegisterCodexStandIn();
            using (var relay = new Relay("--user alice:password123"))
            using (var launcher = new Launcher())
            {
                try
                {
                    launcher.Login(relay);
                    var routes = launcher.ImportApi();
                    var mark = launcher.Send(new { action = "select-route", profileId = ((Dictionary<string, object>)((object[])routes["routes"])[0])["id"] });
                    launcher.WaitForToast(mark, "Codex 已启动并完成注入", 60000);
                    int port = DevTools.CurrentPort();
                    DevTools.WaitForText(port, PanelText, "余额 $5.00");

                    // The request uses the first sk- token found in auth.json, written when the
                    // route was selected.
                    var key = Regex.Match(File.ReadAllText(Path.Combine(TestEnv.CodexHome, "auth.json")), "sk-[A-Za-z0-9]+").Value;
                    relay.Post("/v1/responses", key, new { model = "gpt-5.6-sol", input = "one two three" });
                    DevTools.WaitForText(port, PanelText, "gpt-5.6-sol · 6 tokens · $0.0004");
                    // Allowed 40 s rather than the default 30 s. $5.00 minus the $0.0004 request
                    // gives $4.9996.
                    DevTools.WaitForText(port, PanelText, "余额 $4.9996", 40000);

                    launcher.Send(new { action = "logout" });
                    DevTools.WaitForText(port, PanelText, "CodexLink：未登录");
                }
                finally
                {
                    TestEnv.KillCodexStandIns();
                }
            }
        }
    }
}
