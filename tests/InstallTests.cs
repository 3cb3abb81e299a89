using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CodexLauncher.Tests
{
    public class InstallTests
    {
        [Fact]
        public void InstallOnlineWithoutNpmShowsItsFailure()
        {
            TestEnv.FreshAppData();
            var path = Environment.GetEnvironmentVariable("PATH");
            var tools = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "no-npm-" + Guid.NewGuid().ToString("N"))).FullName;
            // PATH is rebuilt from links to just these tools plus the stubs and pwsh folders, so
            // npm is absent from it.
            foreach (var tool in new[] { "bash", "env", "dirname", "readlink", "dotnet" })
            {
                // First() throws when a tool is missing from PATH, so the test fails here.
                var found = path.Split(':').Select(dir => Path.Combine(dir, tool)).First(File.Exists);
                // Resolved with readlink -f so that a relative symlink found on PATH does not
                // become a dangling link in the new folder.
                TestEnv.Run("ln", "-s \"" + TestEnv.Run("readlink", "-f \"" + found + "\"").Trim() + "\" \"" + Path.Combine(tools, tool) + "\"");
            }
            var pwsh = path.Split(':').First(dir => File.Exists(Path.Combine(dir, "pwsh")));
            // stubs/bin comes first, so its commands shadow any of the same name.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(TestEnv.RepoRoot, "stubs", "bin") + ":" + tools + ":" + pwsh);
            try
            {
                using (var launcher = new Launcher())
                {
                    var mark = launcher.Send(new { action = "install-online" });
                    launcher.WaitForLog(mark, "未找到 npm，请先安装 Node.js。", 60000);
                    Assert.Equal("安装失败，请检查 Node/npm/网络", launcher.WaitFor(mark, "progress", m => (bool)m["done"])["meta"]);
                    launcher.WaitForToast(mark, "在线安装失败。");
                }
            }
            finally
            {
                // PATH is process-wide, so it is restored for the tests that follow.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void InstallOfflineRegistersThePackageTheStoreServes()
        {
            TestEnv.FreshAppData();
            TestEnv.RegisterCodexStandIn();
            try
            {
                using (var relay = new Relay())
                using (var launcher = new Launcher())
                {
                    // The first attempt uses a URL other than the relay's, and its toast must
                    // report exit code 1.
                    Environment.SetEnvironmentVariable("CODEXLINK_STORE_API_URL", "http://127.0.0.2:9/api/GetFiles");
                    var mark = launcher.Send(new { action = "install-offline" });
                    launcher.WaitForToast(mark, "离线安装失败，退出码 1。", 60000);

                    Environment.SetEnvironmentVariable("CODEXLINK_STORE_API_URL", relay.BaseUrl + "/api/GetFiles");
                    mark = launcher.Send(new { action = "install-offline" });
                    launcher.WaitForToast(mark, "Codex 离线安装完成", 120000);
                    // The log must show one dependency being installed alongside the package.
                    launcher.WaitForLog(mark, "Installing with dependencies: 1");
                }
                var location = TestEnv.Run("powershell.exe", "-NoProfile -Command \"(Get-AppxPackage -Name OpenAI.Codex).InstallLocation\"").Trim();
                Assert.EndsWith("OpenAI.Codex_2.0.0.0", location);
                Assert.True(File.Exists(Path.Combine(location, "app", "Codex.exe")));
            }
            finally
            {
                // Cleared so that later launchers run without this override.
                Environment.SetEnvironmentVariable("CODEXLINK_STORE_API_URL", null);
                TestEnv.KillCodexStandIns();
            }
        }
    }
}
