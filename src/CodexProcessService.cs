/*
 * Locates the installed ChatGPT/Codex desktop package, shuts down its running processes, and
 * relaunches it with a loopback remote-debugging port. FindInstall runs an embedded PowerShell
 * script whose compressed JSON output becomes a CodexInstallInfo, cached for two minutes under a
 * lock. StopCodex takes that install's executable path and collects matching processes plus their
 * descendants, using WMI metadata and a Toolhelp parent snapshot. It asks their windows to close,
 * kills whatever remains, then polls until no matching process has been seen for a stable
 * interval. StartWithDebugPort starts the executable directly and falls back to COM app activation
 * by AppUserModelId only when that throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CodexLauncher
{
    internal sealed partial class CodexProcessService
    {
        /// <summary>
        /// Guards _cachedInstall and _installCheckedUtc together, so a lookup and its timestamp are
        /// written as a pair and concurrent callers run at most one PowerShell probe at a time.
        /// </summary>
        private readonly object _installGate = new object();
        /// <summary>
        /// Null until the first lookup or after InvalidateInstallCache. A failed lookup leaves the
        /// previous value in place, because the assignment in FindInstall never happens when
        /// FindInstallCore throws.
        /// </summary>
        private CodexInstallInfo _cachedInstall;
        /// <summary>
        /// Time of the last successful probe, compared against the two-minute window in
        /// FindInstall. InvalidateInstallCache does not reset it, because a null cache already
        /// forces a new probe.
        /// </summary>
        private DateTime _installCheckedUtc;

        /// <summary>
        /// Bit flags passed to ActivateApplication; this code only ever passes None.
        /// </summary>
        [Flags]
        private enum ActivateOptions
        {
            None = 0,
            DesignMode = 1,
            NoErrorUI = 2,
            NoSplashScreen = 4,
        }

        /// <summary>
        /// COM interface for packaged-app activation. Because it derives from IUnknown, the member
        /// order is the native vtable order, so members must not be reordered or removed.
        /// </summary>
        [ComImport]
        [Guid("2e941141-7f97-4756-ba1d-9decde894a3d")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IApplicationActivationManager
        {
            /// <summary>
            /// PreserveSig returns the HRESULT as an int instead of throwing, so StartWithDebugPort
            /// inspects it and decides when to throw.
            /// </summary>
            [PreserveSig]
            int ActivateApplication(
                [In, MarshalAs(UnmanagedType.LPWStr)] string appUserModelId,
                [In, MarshalAs(UnmanagedType.LPWStr)] string arguments,
                ActivateOptions options,
                out uint processId);

            [PreserveSig]
            int ActivateForFile(
                [In, MarshalAs(UnmanagedType.LPWStr)] string appUserModelId,
                IntPtr itemArray,
                [In, MarshalAs(UnmanagedType.LPWStr)] string verb,
                out uint processId);

            [PreserveSig]
            int ActivateForProtocol(
                [In, MarshalAs(UnmanagedType.LPWStr)] string appUserModelId,
                IntPtr itemArray,
                out uint processId);
        }

        /// <summary>
        /// Coclass for this CLSID. Creating it with new instantiates the COM object, which
        /// StartWithDebugPort casts to IApplicationActivationManager.
        /// </summary>
        [ComImport]
        [Guid("45BA127D-10A8-46EA-8AB7-56EA9078943C")]
        private class ApplicationActivationManager
        {
        }

        /// <summary>
        /// Managed mirror of the Toolhelp process entry filled by Process32FirstW/NextW. Field
        /// order and types must match the native layout, and the Unicode CharSet makes ExeFile a
        /// fixed 260-character wide buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ProcessEntry
        {
            /// <summary>
            /// Must hold the marshalled size of the struct before the first enumeration call, which
            /// GetParentProcessIds sets.
            /// </summary>
            public uint Size;
            public uint Usage;
            public uint ProcessId;
            public IntPtr DefaultHeapId;
            public uint ModuleId;
            public uint Threads;
            /// <summary>
            /// Read together with ProcessId to build the child-to-parent map used for lineage
            /// expansion.
            /// </summary>
            public uint ParentProcessId;
            public int BasePriority;
            public uint Flags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string ExeFile;
        }

        /// <summary>
        /// WMI view of one process, consulted when Process.MainModule yields no path.
        /// GetProcessMetadata turns null values into empty strings.
        /// </summary>
        private sealed class ProcessMetadata
        {
            public string ExecutablePath;
            public string CommandLine;
        }

        /// <summary>
        /// SetLastError lets GetParentProcessIds read the end-of-enumeration code through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool Process32FirstW(IntPtr snapshot, ref ProcessEntry entry);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool Process32NextW(IntPtr snapshot, ref ProcessEntry entry);

        /// <summary>
        /// Called from a finally block, so the snapshot handle is released even when enumeration
        /// throws.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Reset to false at the start of each StartWithDebugPort call with a non-null install, and
        /// set true only after COM activation succeeds. A direct start, or a failed call, therefore
        /// leaves it false.
        /// </summary>
        public bool LastLaunchUsedAppIdentity { get; private set; }

        /// <summary>
        /// Reuses the cached install when it is younger than two minutes and its executable still
        /// exists; otherwise it probes again. Example: with a probe at t = 0 s, a call at t = 119 s
        /// returns the cache, and a call at t = 120 s re-probes. If the exe file disappears, the
        /// next call re-probes at once.
        /// </summary>
        public CodexInstallInfo FindInstall()
        {
            lock (_installGate)
            {
                if (_cachedInstall != null
                    && DateTime.UtcNow - _installCheckedUtc < TimeSpan.FromMinutes(2)
                    && File.Exists(_cachedInstall.ExePath))
                {
                    return _cachedInstall;
                }

                _cachedInstall = FindInstallCore();
                _installCheckedUtc = DateTime.UtcNow;
                return _cachedInstall;
            }
        }

        /// <summary>
        /// Forces the next FindInstall to run the PowerShell probe regardless of age. It takes the
        /// same lock, so it waits for an in-progress probe and clears the result afterwards.
        /// </summary>
        public void InvalidateInstallCache()
        {
            lock (_installGate)
            {
                _cachedInstall = null;
            }
        }

        /// <summary>
        /// Runs the embedded script and maps its single JSON object to CodexInstallInfo. For each
        /// package name in turn, the script chooses the executable: first the manifest Application
        /// whose executable is ChatGPT.exe (then Codex.exe), then fixed relative paths, then a
        /// recursive search that ranks ChatGPT.exe first. It builds the AppUserModelId as
        /// PackageFamilyName!ApplicationId. When nothing is found it throws, which RunPowerShell
        /// reports as an exception.
        /// </summary>
        private CodexInstallInfo FindInstallCore()
        {
            // Per-user packages are checked before -AllUsers. Manifest errors are swallowed, so a
            // bad manifest only loses the AUMID and the manifest-based exe choice. The first
            // package with a usable executable prints exactly one compressed JSON line and exits
            // 0.
            const string script = @"
$ErrorActionPreference = 'Stop'
foreach ($name in @('OpenAI.Codex', 'OpenAI.ChatGPT')) {
  $pkg = Get-AppxPackage -Name $name -ErrorAction SilentlyContinue | Select-Object -First 1
  if (-not $pkg) { $pkg = Get-AppxPackage -AllUsers -Name $name -ErrorAction SilentlyContinue | Select-Object -First 1 }
  if ($pkg -and $pkg.InstallLocation -and (Test-Path -LiteralPath $pkg.InstallLocation)) {
    $manifestPath = Join-Path $pkg.InstallLocation 'AppxManifest.xml'
    $apps = @()
    $selectedApp = $null
    $manifestExecutable = ''
    if (Test-Path -LiteralPath $manifestPath) {
      try {
        [xml]$manifest = Get-Content -LiteralPath $manifestPath -Raw
        $apps = @($manifest.SelectNodes(""//*[local-name()='Application']""))
        # The packaged desktop entry is authoritative. New Codex packages ship both
        # app\ChatGPT.exe and app\Codex.exe, but only the manifest entry owns the UI.
        $selectedApp = @($apps | Where-Object {
          $appExe = [string]$_.Executable
          $baseName = [IO.Path]::GetFileName($appExe)
          $baseName -ieq 'ChatGPT.exe'
        } | Select-Object -First 1)[0]
        if (-not $selectedApp) {
          $selectedApp = @($apps | Where-Object {
            $appExe = [string]$_.Executable
            [IO.Path]::GetFileName($appExe) -ieq 'Codex.exe'
          } | Select-Object -First 1)[0]
        }
        if ($selectedApp) { $manifestExecutable = [string]$selectedApp.Executable }
      } catch { }
    }

    $exe = $null
    if (-not [string]::IsNullOrWhiteSpace($manifestExecutable)) {
      $relative = $manifestExecutable -replace '/', '\\'
      $candidate = Join-Path $pkg.InstallLocation $relative
      if (Test-Path -LiteralPath $candidate -PathType Leaf) { $exe = Get-Item -LiteralPath $candidate }
    }
    foreach ($relative in @('app\ChatGPT.exe', 'ChatGPT.exe', 'app\Codex.exe', 'Codex.exe')) {
      if ($exe) { break }
      $candidate = Join-Path $pkg.InstallLocation $relative
      if (Test-Path -LiteralPath $candidate -PathType Leaf) { $exe = Get-Item -LiteralPath $candidate; break }
    }
    if (-not $exe) {
      $exe = Get-ChildItem -LiteralPath $pkg.InstallLocation -Recurse -File -ErrorAction SilentlyContinue |
        Where-Object { $_.Name -match '^(Codex|ChatGPT)\.exe$' } |
        Sort-Object @{ Expression = { if ($_.Name -ieq 'ChatGPT.exe') { 0 } else { 1 } } }, FullName |
        Select-Object -First 1
    }
    if ($exe) {
      $aumid = ''
      if (Test-Path -LiteralPath $manifestPath) {
        try {
          if (-not $selectedApp) {
            [xml]$manifest = Get-Content -LiteralPath $manifestPath -Raw
            $apps = @($manifest.SelectNodes(""//*[local-name()='Application']""))
            foreach ($app in $apps) {
              $appExe = [string]$app.Executable
              if ($appExe -and ([IO.Path]::GetFileName($appExe) -ieq $exe.Name)) { $selectedApp = $app; break }
            }
          }
          if (-not $selectedApp) {
            $selectedApp = @($apps | Where-Object { ([string]$_.Id) -match '(?i)Codex|ChatGPT|App' } | Select-Object -First 1)[0]
          }
          if (-not $selectedApp -and $apps.Count -gt 0) { $selectedApp = $apps[0] }
          if ($selectedApp -and [string]$selectedApp.Id) {
            $aumid = $pkg.PackageFamilyName + '!' + [string]$selectedApp.Id
          }
        } catch { }
      }
      [pscustomobject]@{ InstallLocation = $pkg.InstallLocation; ExePath = $exe.FullName; PackageFamilyName = $pkg.PackageFamilyName; AppUserModelId = $aumid } | ConvertTo-Json -Compress
      exit 0
    }
  }
}
throw 'ChatGPT/Codex is not installed.'
";
            // Waits up to sixty seconds and returns trimmed stdout. The script must therefore
            // print nothing but the JSON object.
            string output = RunPowerShell(script, 60);
            var ser = new JavaScriptSerializer();
            // DeserializeObject returns Dictionary<string, object> for a JSON object; any other
            // shape (array, string or null) becomes null here and is rejected below.
            var dict = ser.DeserializeObject(output) as Dictionary<string, object>;
            if (dict == null)
            {
                throw new InvalidOperationException("未能解析 Codex 安装信息。");
            }

            // The first three keys are required, and a missing one throws KeyNotFoundException. A
            // missing AppUserModelId becomes an empty string, which later disables the activation
            // fallback in StartWithDebugPort.
            return new CodexInstallInfo
            {
                InstallLocation = Convert.ToString(dict["InstallLocation"]),
                ExePath = Convert.ToString(dict["ExePath"]),
                PackageFamilyName = Convert.ToString(dict["PackageFamilyName"]),
                AppUserModelId = dict.ContainsKey("AppUserModelId") ? Convert.ToString(dict["AppUserModelId"]) : ""
            };
        }

        /// <summary>
        /// Any lookup failure is wrapped and rethrown, so stopping never proceeds without a known
        /// executable path. Uses the slower, non-fast timings.
        /// </summary>
        public void StopCodex()
        {
            CodexInstallInfo install;
            try
            {
                install = FindInstall();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("无法确认 Codex Desktop 安装位置，已中止恢复以保护对话数据。", ex);
            }
            StopCodex(install, false);
        }

        /// <summary>
        /// Same as StopCodex(), with the install taken from the cache or probed fresh.
        /// </summary>
        public void Stop(string reason)
        {
            StopCodex();
        }

        /// <summary>
        /// Stops every process of this exact install in escalating steps: close main windows, wait,
        /// re-scan, kill, wait, re-scan, then a quiescence loop. fastRestart shortens each wait;
        /// for example, the first wait is 800 ms instead of 3000 ms and the stable window is 800 ms
        /// instead of 1200 ms. Returns at once when nothing is running, and throws if anything
        /// survives.
        /// </summary>
        public void StopCodex(CodexInstallInfo install, bool fastRestart)
        {
            string desktopExe = install == null ? "" : install.ExePath;
            if (string.IsNullOrWhiteSpace(desktopExe))
            {
                throw new InvalidOperationException("无法确认 Codex Desktop 可执行文件，已中止恢复。");
            }
            // Normalizing once lets the case-insensitive comparisons in FindDesktopProcesses match
            // paths written with relative segments.
            desktopExe = Path.GetFullPath(desktopExe);
            List<Process> procs = FindDesktopProcesses(desktopExe, null);
            // Seeds the later re-scans, so children of processes seen now are still included after
            // their parent has exited and dropped out of the name match.
            HashSet<int> knownProcessIds = GetProcessIds(procs);
            if (procs.Count == 0)
            {
                return;
            }

            bool quiesced = false;
            try
            {
                foreach (Process p in procs)
                {
                    try
                    {
                        // Only processes with a main window get a close request; windowless
                        // children are left for the kill pass.
                        if (!p.HasExited && p.MainWindowHandle != IntPtr.Zero)
                        {
                            p.CloseMainWindow();
                        }
                    }
                    catch
                    {
                    }
                }

                WaitForExit(procs, fastRestart ? 800 : 3000);
                // Re-scans because closing windows can leave new descendants behind. The merge
                // keeps one Process object per id and disposes duplicates.
                procs = MergeProcessLists(procs, FindDesktopProcesses(desktopExe, knownProcessIds));
                // Accumulated ids keep the lineage of already-exited processes for the second
                // re-scan.
                knownProcessIds.UnionWith(GetProcessIds(procs));
                foreach (Process p in procs)
                {
                    try
                    {
                        if (!p.HasExited)
                        {
                            p.Kill();
                        }
                    }
                    catch
                    {
                    }
                }

                WaitForExit(procs, fastRestart ? 1500 : 2500);
                procs = MergeProcessLists(procs, FindDesktopProcesses(desktopExe, knownProcessIds));
                // A process that is still alive, or whose state cannot be read, aborts the stop
                // with an exception instead of reporting success.
                if (HasLiveProcess(procs))
                {
                    throw new InvalidOperationException("Codex 仍在运行，已停止恢复操作以保护对话数据。");
                }
                quiesced = true;
            }
            finally
            {
                // Handles are released on every path, including the throw above, and quiesced is
                // true only when the live check passed.
                DisposeProcesses(procs);
            }

            // A final polling loop handles matching processes that appear after the kill pass.
            if (quiesced)
            {
                WaitForDesktopShutdownQuiescence(
                    desktopExe,
                    fastRestart ? 3500 : 6000,
                    fastRestart ? 800 : 1200);
            }
        }

        /// <summary>
        /// Polls about every 50 ms with freshly computed lineage (no seeds), killing any live
        /// match, until none has been seen for stableMilliseconds. Each sighting restarts the
        /// stable clock. Example: with stable 1200 and timeout 6000, a process seen at 2000 ms
        /// moves the earliest return to about 3200 ms. If sightings continue past 6000 ms, it
        /// throws.
        /// </summary>
        private static void WaitForDesktopShutdownQuiescence(string desktopExecutable, int timeoutMilliseconds, int stableMilliseconds)
        {
            Stopwatch total = Stopwatch.StartNew();
            Stopwatch stable = Stopwatch.StartNew();
            while (total.ElapsedMilliseconds < timeoutMilliseconds)
            {
                List<Process> procs = FindDesktopProcesses(desktopExecutable, null);
                try
                {
                    bool sawLive = false;
                    foreach (Process process in procs)
                    {
                        try
                        {
                            if (process.HasExited)
                            {
                                continue;
                            }
                            sawLive = true;
                            process.Kill();
                        }
                        catch
                        {
                            // An unreadable process counts as live, so it cannot end the stable
                            // window early.
                            sawLive = true;
                        }
                    }
                    if (sawLive)
                    {
                        stable.Restart();
                        WaitForExit(procs, 300);
                    }
                    else if (stable.ElapsedMilliseconds >= stableMilliseconds)
                    {
                        return;
                    }
                }
                finally
                {
                    DisposeProcesses(procs);
                }
                Thread.Sleep(50);
            }
            throw new InvalidOperationException("Codex 后台进程仍在退出，请稍后重试。");
        }

        /// <summary>
        /// Returns Process objects for the given executable and all their descendants, and disposes
        /// every other Process it enumerated. A candidate must share the executable's name or be
        /// named ChatGPT. Ownership is decided by the main-module path, else the WMI
        /// ExecutablePath, else the first token of the WMI command line. Only when no path is known
        /// does a ChatGPT process with a window titled Codex count. lineageSeedIds adds ids,
        /// possibly of exited processes, whose descendants are included too.
        /// </summary>
        private static List<Process> FindDesktopProcesses(string desktopExecutable, ISet<int> lineageSeedIds)
        {
            var result = new List<Process>();
            if (string.IsNullOrWhiteSpace(desktopExecutable))
            {
                throw new ArgumentException("Codex Desktop executable is required.", "desktopExecutable");
            }
            string normalizedDesktopExecutable = Path.GetFullPath(desktopExecutable);
            var byId = new Dictionary<int, Process>();
            var metadata = GetProcessMetadata(Path.GetFileName(normalizedDesktopExecutable));
            var ids = lineageSeedIds == null ? new HashSet<int>() : new HashSet<int>(lineageSeedIds);
            foreach (Process p in Process.GetProcesses())
            {
                bool own = false;
                bool ownershipVerified = false;
                try
                {
                    // Every process is recorded here so that descendants found later through the
                    // parent map can be returned whatever their name. The continue below skips
                    // only the ownership checks.
                    byId[p.Id] = p;
                    string name = p.ProcessName;
                    if (!string.Equals(name, Path.GetFileNameWithoutExtension(normalizedDesktopExecutable), StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(name, "ChatGPT", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    string path = "";
                    // MainModule can throw for processes this code cannot inspect; the empty path
                    // then defers to the WMI path.
                    try { path = p.MainModule == null ? "" : p.MainModule.FileName; } catch { }
                    ProcessMetadata item;
                    if (string.IsNullOrWhiteSpace(path) && metadata.TryGetValue(p.Id, out item))
                    {
                        path = item.ExecutablePath;
                    }
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        string full = Path.GetFullPath(path);
                        ownershipVerified = true;
                        // A known path is decisive: a mismatching path is never rescued by the
                        // command-line or window-title checks.
                        own = string.Equals(full, normalizedDesktopExecutable, StringComparison.OrdinalIgnoreCase);
                    }
                    if (!own && !ownershipVerified && metadata.TryGetValue(p.Id, out item))
                    {
                        own = CommandLineStartsWithExecutable(item.CommandLine, normalizedDesktopExecutable);
                    }
                    if (!own && !ownershipVerified
                        && string.Equals(p.ProcessName, "ChatGPT", StringComparison.OrdinalIgnoreCase))
                    {
                        // Last resort when neither path source worked: a ChatGPT process with a
                        // visible window titled Codex.
                        own = p.MainWindowHandle != IntPtr.Zero
                            && string.Equals(p.MainWindowTitle, "Codex", StringComparison.OrdinalIgnoreCase);
                    }
                }
                catch
                {
                    // Reached when any check above throws; only the window-title heuristic is
                    // retried.
                    try
                    {
                        own = string.Equals(p.ProcessName, "ChatGPT", StringComparison.OrdinalIgnoreCase)
                            && p.MainWindowHandle != IntPtr.Zero
                            && string.Equals(p.MainWindowTitle, "Codex", StringComparison.OrdinalIgnoreCase);
                    }
                    catch
                    {
                    }
                }
                if (own)
                {
                    ids.Add(p.Id);
                }
            }

            // A plain launch may start another executable image from the same
            // package for an app-server or update child. Include only children
            // of this exact desktop process, never unrelated same-named stacks.
            Dictionary<int, int> parentIds = GetParentProcessIds();
            // Repeats full passes until one adds nothing, so grandchildren are reached whatever
            // the dictionary order. Example: ids {100} and map {300→200, 200→100}: a pass may add
            // only 200, the next adds 300, and a third adds nothing and stops.
            bool added;
            do
            {
                added = false;
                foreach (KeyValuePair<int, int> item in parentIds)
                {
                    if (ids.Contains(item.Value) && ids.Add(item.Key))
                    {
                        added = true;
                    }
                }
            }
            while (added);

            // Only enumerated, running ids are returned. Seed ids of exited processes have no
            // Process object and are skipped.
            foreach (KeyValuePair<int, Process> item in byId)
            {
                if (ids.Contains(item.Key))
                {
                    result.Add(item.Value);
                }
                else
                {
                    try { item.Value.Dispose(); } catch { }
                }
            }
            return result;
        }

        /// <summary>
        /// Asks WMI for processes named like the target executable, plus ChatGPT.exe when the
        /// target has another name, keyed by process id. Any WMI failure yields an empty map, so
        /// callers rely on MainModule and the window check alone.
        /// </summary>
        private static Dictionary<int, ProcessMetadata> GetProcessMetadata(string targetExecutableName)
        {
            var result = new Dictionary<int, ProcessMetadata>();
            try
            {
                string escaped = (targetExecutableName ?? "").Replace("'", "''");
                string query = "SELECT ProcessId, ExecutablePath, CommandLine FROM Win32_Process WHERE Name='" + escaped + "'";
                if (!string.Equals(targetExecutableName, "ChatGPT.exe", StringComparison.OrdinalIgnoreCase))
                {
                    query += " OR Name='ChatGPT.exe'";
                }
                using (var searcher = new ManagementObjectSearcher(query))
                using (ManagementObjectCollection found = searcher.Get())
                {
                    foreach (ManagementObject obj in found)
                    {
                        int processId;
                        // Rows whose ProcessId cannot be converted are skipped instead of aborting
                        // the scan.
                        try { processId = Convert.ToInt32(obj["ProcessId"], CultureInfo.InvariantCulture); }
                        catch { continue; }
                        // A later row with the same id overwrites the earlier one.
                        result[processId] = new ProcessMetadata
                        {
                            ExecutablePath = Convert.ToString(obj["ExecutablePath"], CultureInfo.InvariantCulture) ?? "",
                            CommandLine = Convert.ToString(obj["CommandLine"], CultureInfo.InvariantCulture) ?? ""
                        };
                    }
                }
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Matches only when the executable is the whole first token, quoted or bare, ignoring case
        /// and leading whitespace. Example: for C:\A\ChatGPT.exe, the line "C:\A\ChatGPT.exe"
        /// --type=gpu matches, but C:\A\ChatGPT.exe.bak does not, because a space must follow the
        /// path. A relative first token never matches.
        /// </summary>
        private static bool CommandLineStartsWithExecutable(string commandLine, string normalizedExecutable)
        {
            if (string.IsNullOrWhiteSpace(commandLine) || string.IsNullOrWhiteSpace(normalizedExecutable))
            {
                return false;
            }
            string argv0 = commandLine.TrimStart();
            string quoted = "\"" + normalizedExecutable + "\"";
            return string.Equals(argv0, quoted, StringComparison.OrdinalIgnoreCase)
                || argv0.StartsWith(quoted + " ", StringComparison.OrdinalIgnoreCase)
                || string.Equals(argv0, normalizedExecutable, StringComparison.OrdinalIgnoreCase)
                || argv0.StartsWith(normalizedExecutable + " ", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Walks a Toolhelp snapshot and maps each child id to its parent id. The loop ends when
        /// Process32NextW returns false. Any error code other than the end-of-enumeration one means
        /// the walk stopped early, so the partial map is rejected instead of being used for
        /// lineage.
        /// </summary>
        private static Dictionary<int, int> GetParentProcessIds()
        {
            var result = new Dictionary<int, int>();
            IntPtr snapshot = CreateToolhelp32Snapshot(0x00000002, 0);
            // -1 is the Win32 invalid handle value that signals snapshot failure.
            if (snapshot == new IntPtr(-1))
            {
                throw new InvalidOperationException("无法检查 Codex 进程树，请稍后重试。");
            }
            try
            {
                var entry = new ProcessEntry();
                // Size must be set before the first call.
                entry.Size = (uint)Marshal.SizeOf(typeof(ProcessEntry));
                if (!Process32FirstW(snapshot, ref entry))
                {
                    throw new InvalidOperationException("无法读取 Codex 进程树，请稍后重试。");
                }
                do
                {
                    // Entries with id or parent 0 are left out, so 0 never acts as a lineage
                    // parent.
                    if (entry.ProcessId > 0 && entry.ParentProcessId > 0)
                    {
                        result[(int)entry.ProcessId] = (int)entry.ParentProcessId;
                    }
                }
                while (Process32NextW(snapshot, ref entry));
                const int ERROR_NO_MORE_FILES = 18;
                if (Marshal.GetLastWin32Error() != ERROR_NO_MORE_FILES)
                {
                    throw new InvalidOperationException("进程树读取不完整，已中止操作。");
                }
            }
            finally
            {
                CloseHandle(snapshot);
            }
            return result;
        }

        /// <summary>
        /// Shares one timeout budget across the whole list rather than per process. With 3000 ms,
        /// if the first process takes 2800 ms, the second gets at most 200 ms and later ones none.
        /// Failures on single processes are ignored.
        /// </summary>
        private static void WaitForExit(List<Process> processes, int timeoutMilliseconds)
        {
            var clock = Stopwatch.StartNew();
            foreach (Process p in processes)
            {
                try
                {
                    int remaining = Math.Max(0, timeoutMilliseconds - (int)clock.ElapsedMilliseconds);
                    if (remaining > 0 && !p.HasExited)
                    {
                        p.WaitForExit(remaining);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Ids that cannot be read are skipped.
        /// </summary>
        private static HashSet<int> GetProcessIds(IEnumerable<Process> processes)
        {
            var ids = new HashSet<int>();
            foreach (Process process in processes)
            {
                try { ids.Add(process.Id); }
                catch { }
            }
            return ids;
        }

        /// <summary>
        /// Keeps the first Process object seen for each id, the existing list first. Later
        /// duplicates and objects whose Id cannot be read are disposed, so every input object is
        /// either returned or disposed.
        /// </summary>
        private static List<Process> MergeProcessLists(IEnumerable<Process> existing, IEnumerable<Process> additional)
        {
            var result = new List<Process>();
            var ids = new HashSet<int>();
            foreach (Process process in existing.Concat(additional))
            {
                int processId;
                try { processId = process.Id; }
                catch { try { process.Dispose(); } catch { } continue; }
                if (ids.Add(processId))
                {
                    result.Add(process);
                }
                else
                {
                    try { process.Dispose(); } catch { }
                }
            }
            return result;
        }

        /// <summary>
        /// A process whose state cannot be read counts as live, so uncertainty keeps StopCodex from
        /// reporting success.
        /// </summary>
        private static bool HasLiveProcess(IEnumerable<Process> processes)
        {
            foreach (Process process in processes)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        return true;
                    }
                }
                catch
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Errors are swallowed, so one bad handle does not keep the rest from being released.
        /// </summary>
        private static void DisposeProcesses(IEnumerable<Process> processes)
        {
            foreach (Process process in processes)
            {
                try { process.Dispose(); } catch { }
            }
        }

        public uint StartWithDebugPort(CodexInstallInfo install, int port, string openAiApiKey = null)
        {
            if (install == null)
            {
                throw new ArgumentNullException("install");
            }
            string baseArgs = "--remote-debugging-port=" + port + " --remote-debugging-address=127.0.0.1";
            LastLaunchUsedAppIdentity = false;
            Exception previous;
            try
            {
                return StartExecutable(install, baseArgs, openAiApiKey);
            }
            catch (Exception exeEx)
            {
                previous = exeEx;
            }

            // Without an AUMID there is no fallback, and the direct-start failure becomes the
            // inner exception.
            if (string.IsNullOrWhiteSpace(install.AppUserModelId))
            {
                throw new InvalidOperationException("无法直接启动 Codex 可执行文件。", previous);
            }

            IApplicationActivationManager activation = null;
            try
            {
                activation = (IApplicationActivationManager)new ApplicationActivationManager();
                uint processId;
                // A negative hr is a failing HRESULT. ThrowExceptionForHR turns it into an
                // exception, caught below along with creation and cast failures.
                int hr = activation.ActivateApplication(install.AppUserModelId, baseArgs, ActivateOptions.None, out processId);
                if (hr < 0)
                {
                    Marshal.ThrowExceptionForHR(hr);
                }
                LastLaunchUsedAppIdentity = true;
                return processId;
            }
            catch (Exception appEx)
            {
                string message;
                if (IsPackagedServiceRegistrationError(appEx))
                {
                    message = "新版 Codex 的应用服务尚未完成注册，直接启动也未成功。请先手动打开一次 Codex 完成更新。";
                }
                else
                {
                    message = "Codex 可执行文件和应用身份均未能启动。";
                }
                // Both failures are kept, direct start first, so callers can inspect either cause.
                throw new InvalidOperationException(message, new AggregateException(previous, appEx));
            }
            finally
            {
                // The COM reference is released on success and failure alike.
                if (activation != null && Marshal.IsComObject(activation))
                {
                    try
                    {
                        Marshal.FinalReleaseComObject(activation);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Walks the InnerException chain and matches registrationDisabled either by HResult or by
        /// its hex text appearing in a message.
        /// </summary>
        internal static bool IsPackagedServiceRegistrationError(Exception error)
        {
            const int registrationDisabled = unchecked((int)0x80073D28);
            for (Exception current = error; current != null; current = current.InnerException)
            {
                if (current.HResult == registrationDisabled
                    || (!string.IsNullOrWhiteSpace(current.Message)
                        && current.Message.IndexOf("0x80073D28", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Requires ExePath to exist on disk. UseShellExecute is false so environment variables can
        /// be set for the child, and the working directory is the exe's folder. The Process object
        /// is disposed right after reading Id; the child keeps running.
        /// </summary>
        private static uint StartExecutable(CodexInstallInfo install, string arguments, string openAiApiKey)
        {
            string exe = install.ExePath;
            if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
            {
                throw new FileNotFoundException("Codex 可执行文件不存在", exe);
            }

            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = arguments,
                WorkingDirectory = Path.GetDirectoryName(exe),
                UseShellExecute = false
            };
            try
            {
                if (!string.IsNullOrEmpty(openAiApiKey))
                {
                    // Set only for a non-empty key; otherwise the child keeps whatever value the
                    // launcher's own environment copy holds.
                    psi.EnvironmentVariables["OPENAI_API_KEY"] = openAiApiKey;
                }
                string codexHomeValue = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
                // CODEX_HOME is always set to .codex under the user profile. Errors while building
                // the environment are ignored and the start still proceeds.
                psi.EnvironmentVariables["CODEX_HOME"] = codexHomeValue;
            }
            catch
            {
            }
            using (Process proc = Process.Start(psi))
            {
                return proc == null ? 0 : (uint)proc.Id;
            }
        }

        /// <summary>
        /// Returns preferredPort when it is in 1..65535 and bindable on loopback right now.
        /// Otherwise it returns the port the OS assigns to a throwaway listener on port 0. Example:
        /// if 9222 is in use, some free ephemeral port is returned; a preferred value of 0 always
        /// goes to the OS.
        /// </summary>
        internal static int SelectAvailableDebugPort(int preferredPort)
        {
            if (preferredPort > 0 && preferredPort <= 65535 && CanBindLoopback(preferredPort))
            {
                return preferredPort;
            }
            TcpListener listener = null;
            try
            {
                listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                return ((IPEndPoint)listener.LocalEndpoint).Port;
            }
            finally
            {
                if (listener != null)
                {
                    listener.Stop();
                }
            }
        }

        /// <summary>
        /// Probes availability by binding and stopping a listener. Any bind failure, not just
        /// address-in-use, reads as unavailable.
        /// </summary>
        private static bool CanBindLoopback(int port)
        {
            TcpListener listener = null;
            try
            {
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (listener != null)
                {
                    try { listener.Stop(); } catch { }
                }
            }
        }

        /// <summary>
        /// Writes the script to a uniquely named temp .ps1 in UTF-8 and runs it with no profile,
        /// bypassed execution policy, no window and progress output suppressed. The path is
        /// single-quote-escaped for the PowerShell literal, and the temp file is deleted in finally
        /// on every path.
        /// </summary>
        private static string RunPowerShell(string script, int timeoutSeconds)
        {
            string path = Path.Combine(Path.GetTempPath(), "codex-launcher-" + Guid.NewGuid().ToString("n") + ".ps1");
            File.WriteAllText(path, script, Encoding.UTF8);
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "powershell.exe";
                psi.Arguments = "-NoProfile -ExecutionPolicy Bypass -Command \"& { $ProgressPreference='SilentlyContinue'; & '" + path.Replace("'", "''") + "' }\"";
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.CreateNoWindow = true;
                using (Process p = Process.Start(psi))
                {
                    // Output is read only after exit. On timeout the process is killed and a
                    // TimeoutException is thrown.
                    if (!p.WaitForExit(timeoutSeconds * 1000))
                    {
                        try { p.Kill(); } catch { }
                        throw new TimeoutException("PowerShell 超时");
                    }
                    string stdout = p.StandardOutput.ReadToEnd().Trim();
                    string stderr = p.StandardError.ReadToEnd().Trim();
                    // A nonzero exit uses stderr as the exception message, or stdout when stderr
                    // is empty. Success returns trimmed stdout.
                    if (p.ExitCode != 0)
                    {
                        throw new InvalidOperationException(string.IsNullOrWhiteSpace(stderr) ? stdout : stderr);
                    }
                    return stdout;
                }
            }
            finally
            {
                try { File.Delete(path); } catch { }
            }
        }

        /// <summary>
        /// Result of the install probe: package folder, full exe path, package family name, and
        /// AUMID, which is empty when the manifest yielded none.
        /// </summary>
        public sealed class CodexInstallInfo
        {
            public string InstallLocation;
            public string ExePath;
            public string PackageFamilyName;
            public string AppUserModelId;
        }
    }
}
