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
                launcher.Mark();
                Assert.False(launcher.Form.Visible);
                Assert.False(launcher.Form.IsDisposed);
                launcher.Form.ShowFromTray();
                Assert.True(launcher.Form.Visible);
            }
        }
    }
}
