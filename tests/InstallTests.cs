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
            foreach (var tool in new[] { "bash", "env", "dirname", "readlink", "dotnet" })
            {
                var found = path.Split(':').Select(dir => Path.Combine(dir, tool)).First(File.Exists);
                TestEnv.Run("ln", "-s \"" + TestEnv.Run("readlink", "-f \"" + found + "\"").Trim() + "\" \"" + Path.Combine(tools, tool) + "\"");
            }
            var pwsh = path.Split(':').First(dir => File.Exists(Path.Combine(dir, "pwsh")));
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
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
