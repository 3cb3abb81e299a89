using System;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace CodexLauncher.Tests
{
    public class AccountTests
    {
        [Fact]
        public void LoginIsRememberedAndTheSessionComesBackAtTheNextStart()
        {
            TestEnv.FreshAppData();
            using (var relay = new Relay("--user alice:password123"))
            {
                using (var launcher = new Launcher())
                {
                    Assert.Equal("$5.00", launcher.Login(relay)["balanceText"]);
                }
                // A second Launcher over the same app data stands for the next start. Only the
                // saved session can log it in.
                using (var launcher = new Launcher())
                {
                    var mark = launcher.Send(new { action = "ui-ready" });
                    Assert.Equal("password123", launcher.WaitFor(mark, "settings")["password"]);
                    launcher.WaitForLog(mark, "已恢复本地登录会话。");
                    launcher.WaitFor(mark, "balance", m => (bool)m["loggedIn"] && (string)m["refreshedAt"] != "");
                    mark = launcher.Send(new { action = "logout" });
                    launcher.WaitFor(mark, "balance", m => !(bool)m["loggedIn"]);
                }
            }
        }

        [Fact]
        public void WrongPasswordLeavesTheUserLoggedOut()
        {
            TestEnv.FreshAppData();
            using (var relay = new Relay("--user alice:password123"))
            using (var launcher = new Launcher())
            {
                var mark = launcher.Send(new { action = "login", baseUrl = relay.BaseUrl, username = "alice", password = "wrong-password", remember = false });
                launcher.WaitForLog(mark, "用户名或密码错误");
                // A failed login with remember false must leave no session file behind.
                Assert.False(System.IO.File.Exists(AppPaths.SessionPath));
            }
        }

        [Fact]
        public void RegisterNeedsTheMailedCodeAndEndsLoggedIn()
        {
            TestEnv.FreshAppData();
            using (var relay = new Relay())
            using (var launcher = new Launcher())
            {
                // An empty code must be refused before any code has been requested.
                var mark = launcher.Send(new { action = "register", baseUrl = relay.BaseUrl, username = "bob", password = "bobpassword1", email = "bob@example.com", code = "" });
                launcher.WaitForToast(mark, "请先点击“发送验证码”");
                mark = launcher.Send(new { action = "send-code", baseUrl = relay.BaseUrl, email = "bob@example.com" });
                launcher.WaitForToast(mark, "验证码已发送");
                // The relay prints the mailed code to its output, and the test reads it there.
                var code = relay.WaitForLine(@"VERIFICATION CODE bob@example\.com (\d+)");
                mark = launcher.Send(new { action = "register", baseUrl = relay.BaseUrl, username = "bob", password = "bobpassword1", email = "bob@example.com", code = code });
                Assert.Equal("bob", launcher.WaitFor(mark, "balance", m => (bool)m["loggedIn"])["username"]);
            }
        }

        [Fact]
        public void RefreshBalancePostsTheRelayAmounts()
        {
            TestEnv.FreshAppData();
            using (var relay = new Relay("--user alice:password123 --quota 1250000"))
            using (var launcher = new Launcher())
            {
                launcher.Login(relay);
                var mark = launcher.Send(new { action = "refresh-balance" });
                launcher.WaitForLog(mark, "余额已同步。");
                var balance = launcher.WaitFor(mark, "balance");
                // 1,250,000 quota units show as $2.50, which is 500,000 units per dollar.
                Assert.Equal("$2.50", balance["balanceText"]);
                Assert.Equal(1250000, Convert.ToInt32(balance["quota"]));
            }
        }

        [Fact]
        public void AnUnknownSessionOnTheRelayLogsTheUserOut()
        {
            TestEnv.FreshAppData();
            // Port 0 lets the OS pick a free port. It is freed at once so both relays below can
            // bind the same address.
            var listener = new TcpListener(IPAddress.Parse("127.0.0.2"), 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using (var launcher = new Launcher())
            {
                using (var relay = new Relay("--user alice:password123", port))
                {
                    launcher.Login(relay);
                }
                // This relay runs on the same port but is a fresh process. The launcher's stored
                // session is unknown to it and must be rejected.
                using (var restarted = new Relay("--user alice:password123", port))
                {
                    var mark = launcher.Send(new { action = "refresh-balance" });
                    launcher.WaitForToast(mark, "会话已过期，请重新登录。");
                    launcher.WaitFor(mark, "balance", m => !(bool)m["loggedIn"]);
                }
            }
        }

        [Fact]
        public void CheckUpdateTellsANewerReleaseFromTheCurrentOne()
        {
            TestEnv.FreshAppData();
            // The variable is process-wide, so its prior value is saved and put back at the end.
            var updateApi = Environment.GetEnvironmentVariable("CODEXLINK_UPDATE_API_URL");
            using (var launcher = new Launcher())
            {
                using (var relay = new Relay("--release-tag v1.8"))
                {
                    Environment.SetEnvironmentVariable("CODEXLINK_UPDATE_API_URL", relay.BaseUrl + "/release/latest");
                    var mark = launcher.Send(new { action = "check-update" });
                    // The relay's tag v1.8 is reported without its leading v.
                    Assert.Equal("1.8", launcher.WaitFor(mark, "update-available")["version"]);
                }
                using (var relay = new Relay("--release-tag v1.7"))
                {
                    Environment.SetEnvironmentVariable("CODEXLINK_UPDATE_API_URL", relay.BaseUrl + "/release/latest");
                    var mark = launcher.Send(new { action = "check-update" });
                    // A tag equal to the current version gives the up-to-date toast instead of an
                    // update offer.
                    launcher.WaitForToast(mark, "当前已是最新版本 v1.7");
                }
            }
            Environment.SetEnvironmentVariable("CODEXLINK_UPDATE_API_URL", updateApi);
        }
    }
}
