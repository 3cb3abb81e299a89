using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CodexLauncher
{
    internal static class Program
    {
        public const string AppName = "CodexLink";
        public const string AppVersion = "1.7";
        private const string WebView2LoaderResource = "dep.WebView2Loader.dll";

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string lpPathName);

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int processId);

        [STAThread]
        private static void Main()
        {
            // These switches allow paths longer than MAX_PATH in System.IO.
            AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
            AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
            var singleInstanceName = "Local\\CodexLink";
            var testAppData = Environment.GetEnvironmentVariable("CODEXLINK_TEST_APPDATA");
            if (!String.IsNullOrWhiteSpace(testAppData))
            {
                using (var sha = SHA256.Create())
                {
                    // Each test data folder gets its own instance name, so runs with different
                    // folders don't block each other or the normal instance. The full path is
                    // upper-cased first, so relative and differently cased forms of one folder
                    // give the same name. The suffix is 64 hex digits: 32 SHA-256 bytes with the
                    // dashes removed.
                    var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(testAppData).ToUpperInvariant()));
                    singleInstanceName = singleInstanceName + "." + BitConverter.ToString(hash).Replace("-", "");
                }
            }
            // AutoReset means one Set wakes a single poll and then clears itself. Several launches
            // before the next tick therefore show the window once.
            using (var activationSignal = new EventWaitHandle(false, EventResetMode.AutoReset, singleInstanceName + ".ShowMainWindow"))
            using (var mutex = new Mutex(false, singleInstanceName + ".MainWindow"))
            {
                bool owned;
                // An abandoned mutex means the previous owner exited without releasing it; the
                // wait still grants ownership to this process.
                try { owned = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned)
                {
                    // A second launch lets any process take the foreground, signals the running
                    // instance to show its window, and exits.
                    AllowSetForegroundWindow(-1);
                    activationSignal.Set();
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // The resolver and the loader path must be in place before MainForm is
                // constructed, because they only affect loads that happen afterwards.
                AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedDependency;
                PrepareWebView2Loader();
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                try
                {
                    using (var form = new MainForm())
                    using (var activationPoll = new System.Windows.Forms.Timer { Interval = 120 })
                    {
                        // The UI thread polls every 120 ms instead of blocking on the event, so
                        // ShowFromTray always runs on the form's thread.
                        activationPoll.Tick += delegate
                        {
                            if (activationSignal.WaitOne(0))
                            {
                                form.ShowFromTray();
                            }
                        };
                        activationPoll.Start();
                        Application.Run(form);
                    }
                }
                finally
                {
                    try { mutex.ReleaseMutex(); }
                    catch { }
                }
            }
        }

        private static Assembly ResolveEmbeddedDependency(object sender, ResolveEventArgs args)
        {
            try
            {
                var name = new AssemblyName(args.Name).Name;
                // Only WebView2 assemblies are served, from resources named dep.<name>.dll.
                // Returning null lets normal resolution continue for everything else.
                if (!name.StartsWith("Microsoft.Web.WebView2", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                var resourceName = "dep." + name + ".dll";
                using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (resource == null)
                    {
                        return null;
                    }
                    var data = new byte[resource.Length];
                    resource.Read(data, 0, data.Length);
                    return Assembly.Load(data);
                }
            }
            catch
            {
                return null;
            }
        }

        private static void PrepareWebView2Loader()
        {
            try
            {
                var runtime = Path.Combine(AppPaths.LocalRoot, "runtime", "webview2-1.0.4022.49-x64");
                Directory.CreateDirectory(runtime);
                var loaderPath = Path.Combine(runtime, "WebView2Loader.dll");
                using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(WebView2LoaderResource))
                {
                    if (resource == null)
                    {
                        throw new InvalidOperationException("Missing embedded WebView2Loader.dll");
                    }
                    var data = new byte[resource.Length];
                    resource.Read(data, 0, data.Length);
                    // The loader is rewritten only when it is missing or its size differs from the
                    // embedded copy; same-size contents are not compared.
                    if (!File.Exists(loaderPath) || new FileInfo(loaderPath).Length != data.Length)
                    {
                        File.WriteAllBytes(loaderPath, data);
                    }
                }
                SetDllDirectory(runtime);
            }
            catch (Exception ex)
            {
                MessageBox.Show("WebView2 初始化失败：" + ex.Message, "Codex 启动器", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Any failure in this setup ends the process with exit code 1 once the message box
                // is closed.
                Environment.Exit(1);
            }
        }
    }

    internal static class AppPaths
    {
        public static string Root
        {
            get
            {
                var testAppData = Environment.GetEnvironmentVariable("CODEXLINK_TEST_APPDATA");
                var appData = String.IsNullOrWhiteSpace(testAppData)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CodexLauncher")
                    : Path.Combine(Path.GetFullPath(testAppData), "CodexLauncher");
                Directory.CreateDirectory(appData);
                return appData;
            }
        }

        public static string SettingsPath { get { return Path.Combine(Root, "settings.json"); } }
        public static string SessionPath { get { return Path.Combine(Root, "session.dat"); } }
        public static string LocalRoot
        {
            get
            {
                // With the test variable set, local data moves under the test root as well.
                if (!String.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("CODEXLINK_TEST_APPDATA")))
                {
                    return Path.Combine(Root, "local");
                }
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodexLauncher");
            }
        }
    }

    internal static class DpapiStore
    {
        public static string Protect(string plain)
        {
            // Null is stored as an empty string, and Unprotect returns empty for blank input. Only
            // the same Windows user can unprotect the result.
            if (plain == null) plain = "";
            var bytes = Encoding.UTF8.GetBytes(plain);
            var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedBytes);
        }

        public static string Unprotect(string encoded)
        {
            if (String.IsNullOrWhiteSpace(encoded)) return "";
            var protectedBytes = Convert.FromBase64String(encoded);
            var bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
    }

    internal sealed class LauncherSettings
    {
        public string BaseUrl = "https://api.relay.example";
        public string Username = "";
        public string PasswordProtected = "";
        public int DebugPort = 9230;
        public bool RememberPassword = true;
        public double QuotaPerUnit = 500000.0;
        public string ApiProfilesJson = "";
    }

    internal sealed class SessionState
    {
        public bool LoggedIn;
        public long AccessExpiresAt;
        public long Quota;
        public long UsedQuota;
        public string BaseUrl = "";
        public string Username = "";
        public string DisplayName = "";
        public string UserId = "";
        public string CookieHeader = "";
        public string AccessToken = "";
        public string AuthSessionId = "";
        public string BalanceText = "$--";
        public string UsedText = "$--";
        public string RefreshedAt = "";
    }
}
