using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CodexLauncher.Tests
{
    public class StartTests
    {
        [Fact]
        public void UiReadyIsAnsweredWithSettingsBalanceStatusLogAndRoutes()
        {
            TestEnv.FreshAppData();
            using (var launcher = new Launcher())
            {
                var mark = launcher.Send(new { action = "ui-ready" });
                // Each WaitFor scans from the same mark, so these replies may arrive in any order.
                Assert.Equal("1.7", launcher.WaitFor(mark, "settings")["version"]);
                Assert.Equal(false, launcher.WaitFor(mark, "balance")["loggedIn"]);
                launcher.WaitFor(mark, "status");
                launcher.WaitForLog(mark, "启动器就绪。");
                launcher.WaitFor(mark, "routes");
            }
        }

        [Fact]
        public void WindowCloseHidesToTrayAndTheTrayShowsItAgain()
        {
            TestEnv.FreshAppData();
            using (var launcher = new Launcher())
            {
                launcher.Send(new { action = "window-close" });
                // Closing must hide the form without disposing it.
                Assert.False(UiThread.Run(() => launcher.Form.Visible || launcher.Form.IsDisposed));
                Assert.True(UiThread.Run(() =>
                {
                    launcher.Form.ShowFromTray();
                    return launcher.Form.Visible;
                }));
            }
        }

        [Fact]
        public void OpenActionsHandTheirTargetsToTheShell()
        {
            TestEnv.FreshAppData();
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "xdg-" + Guid.NewGuid().ToString("N"))).FullName;
            var opened = Path.Combine(dir, "opened.txt");
            // This script, put first on PATH, appends each argument it gets as a line, recording
            // what the launcher hands to the shell instead of opening it.
            File.WriteAllText(Path.Combine(dir, "xdg-open"), "#!/bin/sh\necho \"$1\" >> '" + opened + "'\n");
            TestEnv.Run("chmod", "+x \"" + Path.Combine(dir, "xdg-open") + "\"");
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            try
            {
                using (var launcher = new Launcher())
                {
                    foreach (var action in new[] { "open-codex-root", "open-backup-folder", "open-site", "download-update" })
                    {
                        launcher.Send(new { action = action });
                    }
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    while ((!File.Exists(opened) || File.ReadAllLines(opened).Length < 4) && clock.ElapsedMilliseconds < 10000) System.Threading.Thread.Sleep(50);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
            var expected = new[] { TestEnv.CodexHome, Path.Combine(TestEnv.CodexHome, "codexlink-backups"), "https://api.relay.example", "https://studio.prinenor.top" };
            // Both sides are sorted because the four actions may finish in any order.
            Assert.Equal(expected.OrderBy(line => line), File.ReadAllLines(opened).OrderBy(line => line));
        }
    }
}
