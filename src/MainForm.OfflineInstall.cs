/*
 * Installs the Codex desktop package offline and handles several smaller launcher actions: token
 * import, progress for conversation backup and restore, stopping Codex and locating its install.
 * For the offline install, an embedded PowerShell script is written to a temporary file and run
 * through RunProcessAndWaitWithProgress, which turns each line of the script's standard output
 * into a progress update or a log entry. Results reach the web UI only through the Post* helpers.
 * The install and import methods catch their own exceptions and report them as messages instead of
 * throwing to their caller.
 */
using System;
using System.IO;
using System.Text;

namespace CodexLauncher
{
    internal sealed partial class MainForm
    {
        /// <summary>
        /// Runs synchronously and can hold its thread for up to the 2400-second process timeout, so
        /// HandleWebMessage starts it with Task.Run to keep the UI thread free. It is not wrapped
        /// in RunLauncherOperationAsync, so _launcherOperationActive stays 0 while it runs.
        /// </summary>
        private void OfflineInstallCodex()
        {
            // Every failure inside lands in the one catch below, which marks the step as failed.
            // This covers a non-zero script exit code, a TimeoutException from the process runner,
            // and a temp-file write error.
            try
            {
                // "install-codex" is the step id the page tracks; the same id later receives
                // "success" or "error", so the two must stay identical.
                PostStep("install-codex", "running");
                PostStatus("正在离线安装 Codex…");
                // The bar gets values from three places: 5 here, 8 from the script's PROGRESS
                // line, and then CODEX_PROGRESS values. Those are 15 while sizes are checked, 15
                // to 75 during downloads, and 78, 90 and 95 for install, wait and launch; 100
                // comes from this method. A download share d maps to 15 + d × 0.6. For example,
                // with packages of 10 MB and 30 MB and 15 MB of the second one read, d = 25/40 →
                // 62, and the bar shows 15 + 37 = 52.
                PostProgress("离线安装 Codex", 5, "准备中…", true, false, false);
                PostLog("开始离线安装 Codex（完全沿用旧版一键安装离线方案，并修复安装参数类型）。", "info");

                // The script stops at the first error. It posts the product id to a store-link
                // lookup service and keeps only http(s) links to bundle, msix or appx files. It
                // picks the Codex file with the highest version, then architecture rank, then
                // extension rank, and falls back to any Codex file when none fits the machine. It
                // keeps the best file for each dependency family, downloads dependencies first and
                // the main package last into a timestamped folder under Downloads, and registers
                // them with Add-AppxPackage. It then polls for up to 60 seconds until the package
                // appears and launches it by its app user model id.
                const string script = @"
$ErrorActionPreference = 'Stop'
[Net.ServicePointManager]::SecurityProtocol = [Net.SecurityProtocolType]::Tls12
$productId = '9PLM9XGG6VKS'
$storeUrl = 'https://apps.microsoft.com/detail/9plm9xgg6vks?hl=zh-CN&gl=CN'
$downloads = Join-Path $env:USERPROFILE 'Downloads'
$downloadRoot = Join-Path $downloads 'CodexOffline'
$work = Join-Path $downloadRoot ('CodexOffline-' + (Get-Date -Format 'yyyyMMdd-HHmmss'))
New-Item -ItemType Directory -Force -Path $work | Out-Null
[Console]::Out.WriteLine(""PROGRESS|8|查询离线包…"")
[Console]::Out.Flush()
Write-Output ""Download dir: $work""
Write-Output ""Microsoft Store page: $storeUrl""

function Get-TargetArch {
    $arch = [string]$env:PROCESSOR_ARCHITECTURE
    if ($arch.Equals('ARM64', [StringComparison]::OrdinalIgnoreCase)) { return 'arm64' }
    if ($arch.Equals('ARM', [StringComparison]::OrdinalIgnoreCase)) { return 'arm' }
    if ($arch.Equals('x86', [StringComparison]::OrdinalIgnoreCase)) { return 'x86' }
    return 'x64'
}

function Get-StoreFileName($url, $label) {
    $name = [Net.WebUtility]::HtmlDecode([string]$label)
    $name = [regex]::Replace($name, '<[^>]+>', '').Trim()
    if ([string]::IsNullOrWhiteSpace($name)) {
        try { $name = [IO.Path]::GetFileName(([Uri]$url).AbsolutePath) } catch { $name = '' }
    }
    if ([string]::IsNullOrWhiteSpace($name)) { $name = 'Codex.msixbundle' }
    return [regex]::Replace($name, '[<>:""/\\|?*\x00-\x1f]', '_')
}

function Get-PackageVersion($name) {
    $m = [regex]::Match($name, 'OpenAI\.Codex_(\d+(?:\.\d+)+)', 'IgnoreCase')
    if (-not $m.Success) { $m = [regex]::Match($name, '_(\d+(?:\.\d+)+)_', 'IgnoreCase') }
    if (-not $m.Success) { return [version]'0.0.0.0' }
    try { return [version]$m.Groups[1].Value } catch { return [version]'0.0.0.0' }
}

function Get-ExtensionRank($name) {
    if ($name -match '(?i)\.msixbundle$') { return 4 }
    if ($name -match '(?i)\.appxbundle$') { return 3 }
    if ($name -match '(?i)\.msix$') { return 2 }
    if ($name -match '(?i)\.appx$') { return 1 }
    return 0
}

function Get-ArchRank($name) {
    $targetArch = Get-TargetArch
    if ($targetArch -eq 'arm64') {
        if ($name -match '(?i)_arm64_') { return 6 }
        if ($name -match '(?i)_neutral_') { return 5 }
        if ($name -match '(?i)_x64_') { return 4 }
        if ($name -match '(?i)_x86_') { return 3 }
        if ($name -match '(?i)_arm_') { return 2 }
        return 0
    }
    if ($targetArch -eq 'x86') {
        if ($name -match '(?i)_x86_') { return 6 }
        if ($name -match '(?i)_neutral_') { return 5 }
        return 0
    }
    if ($name -match '(?i)_x64_') { return 6 }
    if ($name -match '(?i)_neutral_') { return 5 }
    if ($name -match '(?i)_x86_') { return 4 }
    return 0
}

function Get-PackageFamilyFromName($name) {
    $m = [regex]::Match($name, '^(?<family>[^_]+)_')
    if ($m.Success) { return $m.Groups['family'].Value }
    return $name
}

function Get-StoreLinks {
    $body = 'type=ProductId&url=' + $productId + '&ring=Retail&lang='
    $headers = @{
        'Accept' = 'text/html, */*;q=0.8'
        'User-Agent' = 'Mozilla/5.0 Windows CodexOfflineInstaller'
        'Origin' = 'https://store.rg-adguard.net'
        'Referer' = 'https://store.rg-adguard.net/'
    }
    $html = Invoke-WebRequest -Uri $(if ($env:CODEXLINK_STORE_API_URL) { $env:CODEXLINK_STORE_API_URL } else { 'https://store.rg-adguard.net/api/GetFiles' }) -Method Post -Body $body -ContentType 'application/x-www-form-urlencoded' -Headers $headers -UseBasicParsing -TimeoutSec 60
    $content = [string]$html.Content
    if ($content -match 'cf-chl|Enable JavaScript and cookies|Just a moment') {
        throw 'store.rg-adguard.net returned a Cloudflare verification page, so the direct link cannot be fetched in the background.'
    }
    $matches = [regex]::Matches($content, '<a\s+href=""(?<url>[^""]+)""[^>]*>(?<label>[^<]+)</a>', 'IgnoreCase')
    $items = @()
    foreach ($m in $matches) {
        $url = [Net.WebUtility]::HtmlDecode($m.Groups['url'].Value)
        $name = Get-StoreFileName $url $m.Groups['label'].Value
        if ($url -notmatch '^https?://') { continue }
        if ($name -notmatch '(?i)\.(msixbundle|appxbundle|msix|appx)$') { continue }
        if ($name -match '(?i)\.(blockmap|xml)$') { continue }
        $items += [pscustomobject]@{
            Name = $name
            Url = $url
            Version = Get-PackageVersion $name
            ExtensionRank = Get-ExtensionRank $name
            ArchRank = Get-ArchRank $name
            Family = Get-PackageFamilyFromName $name
            IsCodex = ($name -match '(?i)openai\.codex')
            IsDependency = ($name -match '(?i)^(Microsoft\.(VCLibs|UI\.Xaml|WindowsAppRuntime|NET\.Native|Services\.Store\.Engagement|DesktopAppInstaller))_')
        }
    }
    $items = @($items | Sort-Object Version, ExtensionRank, ArchRank, Name -Descending)
    if (-not $items -or @($items | Where-Object { $_.IsCodex }).Count -eq 0) {
        $snippet = [regex]::Replace($content, '\s+', ' ').Trim()
        if ($snippet.Length -gt 500) { $snippet = $snippet.Substring(0, 500) }
        throw 'No OpenAI.Codex offline package links were parsed. Response: ' + $snippet
    }
    return $items
}

function Get-UniquePath($path) {
    if (-not (Test-Path -LiteralPath $path)) { return $path }
    $dir = Split-Path -Parent $path
    $name = [IO.Path]::GetFileNameWithoutExtension($path)
    $ext = [IO.Path]::GetExtension($path)
    for ($i = 1; $i -lt 1000; $i++) {
        $candidate = Join-Path $dir (""$name-$i$ext"")
        if (-not (Test-Path -LiteralPath $candidate)) { return $candidate }
    }
    throw 'Could not create a unique file path for ' + $path
}

function Format-Bytes($bytes) {
    if ($null -eq $bytes -or [int64]$bytes -lt 0) { return 'unknown size' }
    $value = [double]$bytes
    if ($value -ge 1GB) { return ('{0:N2} GB' -f ($value / 1GB)) }
    if ($value -ge 1MB) { return ('{0:N2} MB' -f ($value / 1MB)) }
    if ($value -ge 1KB) { return ('{0:N2} KB' -f ($value / 1KB)) }
    return ('{0:N0} B' -f $value)
}

function Write-OfflineLog($message) {
    [Console]::Out.WriteLine([string]$message)
    [Console]::Out.Flush()
}

function Write-CodexProgress($percent, $message) {
    $p = [Math]::Max(0, [Math]::Min(100, [int]$percent))
    $safe = ([string]$message).Replace('|', '/')
    Write-OfflineLog (""CODEX_PROGRESS|$p|$safe"")
}

function Get-RemoteFileSize($url) {
    try {
        $request = [Net.HttpWebRequest]::Create($url)
        $request.Method = 'HEAD'
        $request.AllowAutoRedirect = $true
        $request.Timeout = 30000
        $request.ReadWriteTimeout = 30000
        $request.UserAgent = 'Mozilla/5.0 Windows CodexOfflineInstaller'
        $response = $request.GetResponse()
        try { if ($response.ContentLength -gt 0) { return [int64]$response.ContentLength } }
        finally { $response.Close() }
    } catch { }
    return [int64]-1
}

function Download-StorePackage($item, [int]$index, [int]$count, [int64]$completedBytes, [int64]$totalBytes, [bool]$allSizesKnown) {
    $path = Get-UniquePath (Join-Path $work $item.Name)
    Write-OfflineLog ""Downloading: $($item.Name)""
    Write-OfflineLog ""From: $($item.Url)""
    $req = [System.Net.HttpWebRequest]::Create($item.Url)
    $req.Method = 'GET'
    $req.AllowAutoRedirect = $true
    $req.Timeout = 60000
    $req.ReadWriteTimeout = 60000
    $req.UserAgent = 'Mozilla/5.0 Windows CodexOfflineInstaller'
    $resp = $req.GetResponse()
    $total = [int64]$resp.ContentLength
    $in = $resp.GetResponseStream()
    $out = [System.IO.File]::Open($path, [System.IO.FileMode]::Create)
    $buffer = New-Object byte[] 262144
    $readTotal = [int64]0
    $lastReport = Get-Date '2000-01-01'
    try {
      while (($n = $in.Read($buffer, 0, $buffer.Length)) -gt 0) {
        $out.Write($buffer, 0, $n)
        $readTotal += $n
        $now = Get-Date
        if (($now - $lastReport).TotalSeconds -ge 1 -or ($total -gt 0 -and $readTotal -ge $total)) {
          $filePercent = 0
          if ($total -gt 0) { $filePercent = [Math]::Min(100, [int](($readTotal * 100.0) / $total)) }
          if ($allSizesKnown -and $totalBytes -gt 0 -and $total -gt 0) {
            $downloadOverall = [Math]::Min(100, [int]((($completedBytes + $readTotal) * 100.0) / $totalBytes))
          } elseif ($count -gt 0) {
            $downloadOverall = [Math]::Min(100, [int](((($index - 1) + ($filePercent / 100.0)) * 100.0) / $count))
          } else { $downloadOverall = $filePercent }
          $uiPercent = 15 + [int]($downloadOverall * 0.60)
          Write-OfflineLog (('Download progress: {0} / {1} ({2}%) | overall {3}%' -f (Format-Bytes $readTotal), (Format-Bytes $total), $filePercent, $downloadOverall))
          Write-CodexProgress $uiPercent (""Downloading offline package $downloadOverall% - $($item.Name)"")
          $lastReport = $now
        }
      }
    } finally {
      $out.Dispose(); $in.Dispose(); $resp.Dispose()
    }
    if (-not (Test-Path -LiteralPath $path) -or ((Get-Item -LiteralPath $path).Length -le 0)) {
        throw 'Downloaded package is empty: ' + $path
    }
    Write-OfflineLog (""Downloaded: $($item.Name) -> "" + (Format-Bytes ((Get-Item -LiteralPath $path).Length)))
    Unblock-File -LiteralPath $path -ErrorAction SilentlyContinue
    return [string]$path
}

function Get-DependencyItems($links) {
    $items = @($links | Where-Object { $_.IsDependency -and -not $_.IsCodex -and $_.ArchRank -gt 0 } |
        Sort-Object Family, Version, ExtensionRank, ArchRank, Name -Descending)
    $picked = @()
    foreach ($group in ($items | Group-Object Family)) {
        $picked += @($group.Group | Sort-Object Version, ExtensionRank, ArchRank, Name -Descending | Select-Object -First 1)
    }
    return @($picked | Sort-Object Name)
}

function Install-CodexMsixPackage($packagePath, $dependencyPaths) {
    Write-Output 'Closing running Codex processes before package registration...'
    Get-Process -Name 'Codex' -ErrorAction SilentlyContinue | Stop-Process -Force -ErrorAction SilentlyContinue
    Start-Sleep -Seconds 1

    if ($packagePath -is [array]) {
        throw ('Internal error: package path returned multiple values. First values: ' + (($packagePath | Select-Object -First 5) -join ' | '))
    }
    $packagePath = [string]$packagePath
    if ([string]::IsNullOrWhiteSpace($packagePath) -or -not (Test-Path -LiteralPath $packagePath)) {
        throw 'Main package path is invalid: ' + $packagePath
    }

    $cmd = Get-Command Add-AppxPackage -ErrorAction Stop
    $deps = @($dependencyPaths | Where-Object { -not [string]::IsNullOrWhiteSpace([string]$_) -and (Test-Path -LiteralPath ([string]$_)) })
    $hasDependencies = ($deps.Count -gt 0 -and $cmd.Parameters.ContainsKey('DependencyPath'))
    $hasForceShutdown = $cmd.Parameters.ContainsKey('ForceApplicationShutdown')

    Write-Output (""Main package: $packagePath"")
    try {
        if ($hasDependencies -and $hasForceShutdown) {
            Write-Output ('Installing with dependencies: ' + $deps.Count)
            Add-AppxPackage -Path $packagePath -DependencyPath ([string[]]$deps) -ForceApplicationShutdown -ErrorAction Stop
        } elseif ($hasDependencies) {
            Write-Output ('Installing with dependencies: ' + $deps.Count)
            Add-AppxPackage -Path $packagePath -DependencyPath ([string[]]$deps) -ErrorAction Stop
        } elseif ($hasForceShutdown) {
            Add-AppxPackage -Path $packagePath -ForceApplicationShutdown -ErrorAction Stop
        } else {
            Add-AppxPackage -Path $packagePath -ErrorAction Stop
        }
    } catch {
        $existing = Get-AppxPackage -Name 'OpenAI.Codex' -ErrorAction SilentlyContinue | Select-Object -First 1
        $message = [string]$_.Exception.Message
        if ($existing -and ($message -match '0x80073D06|0x80073CFB|already installed|higher version|same package')) {
            Write-Output 'Codex is already registered, continuing.'
            return
        }
        Write-Output ('Add-AppxPackage failed: ' + $message)
        try {
            Get-AppPackageLog -ActivityID $_.Exception.ActivityId -ErrorAction SilentlyContinue | Select-Object -First 8 | ForEach-Object {
                Write-Output ('Deployment log: ' + $_.Message)
            }
        } catch { }
        throw
    }
}

function Wait-ForInstalledCodex {
    for ($i = 0; $i -lt 60; $i++) {
        $pkg = Get-AppxPackage -Name 'OpenAI.Codex' -ErrorAction SilentlyContinue | Select-Object -First 1
        if ($pkg -and (Test-Path -LiteralPath $pkg.InstallLocation)) { return $pkg }
        Start-Sleep -Seconds 1
    }
    throw 'Codex package registration did not appear in the current user app list.'
}

function Get-CodexAppUserModelId($pkg) {
    $manifestPath = Join-Path $pkg.InstallLocation 'AppxManifest.xml'
    if (Test-Path -LiteralPath $manifestPath) {
        try {
            [xml]$manifest = Get-Content -LiteralPath $manifestPath -Raw
            $apps = @($manifest.SelectNodes(""//*[local-name()='Application']""))
            foreach ($app in $apps) {
                $id = [string]$app.Id
                $exe = [string]$app.Executable
                if ($id -and ($exe -match '(?i)Codex\.exe' -or $id -match '(?i)Codex|App')) {
                    return ($pkg.PackageFamilyName + '!' + $id)
                }
            }
            if ($apps.Count -gt 0 -and [string]$apps[0].Id) {
                return ($pkg.PackageFamilyName + '!' + [string]$apps[0].Id)
            }
        } catch {
            Write-Host ('Manifest read warning: ' + $_.Exception.Message)
        }
    }
    return ($pkg.PackageFamilyName + '!App')
}

function Start-InstalledCodex($pkg) {
    $aumid = Get-CodexAppUserModelId $pkg
    Write-Output ""Launching installed Codex app: $aumid""
    try {
        Start-Process ('shell:AppsFolder\' + $aumid) -ErrorAction Stop
        return
    } catch {
        Write-Output ('App launch warning: ' + $_.Exception.Message)
    }
    $exe = Get-ChildItem -LiteralPath $pkg.InstallLocation -Recurse -Filter 'Codex.exe' -ErrorAction SilentlyContinue | Select-Object -First 1
    if ($exe) {
        Start-Process -FilePath $exe.FullName
        return
    }
    throw 'Codex was installed, but no launch target was found.'
}

$links = @(Get-StoreLinks)
$selected = @($links | Where-Object { $_.IsCodex -and $_.ArchRank -gt 0 } | Sort-Object Version, ArchRank, ExtensionRank, Name -Descending | Select-Object -First 1)[0]
if (-not $selected) {
    $selected = @($links | Where-Object { $_.IsCodex } | Sort-Object Version, ArchRank, ExtensionRank, Name -Descending | Select-Object -First 1)[0]
}
$dependencies = @(Get-DependencyItems $links)
Write-Output ""Selected package: $($selected.Name)""
Write-Output ""Version: $($selected.Version)""
if ($dependencies.Count -gt 0) {
    Write-Output ('Selected dependency packages: ' + ($dependencies.Count))
    foreach ($dep in $dependencies) { Write-Output (' - ' + $dep.Name) }
}

$downloadPlan = @()
foreach ($dep in $dependencies) { $downloadPlan += [pscustomobject]@{ Item = $dep; Kind = 'Dependency' } }
$downloadPlan += [pscustomobject]@{ Item = $selected; Kind = 'Codex' }

Write-CodexProgress 15 'Checking offline package sizes'
Write-Output 'Checking remote package sizes...'
$totalBytes = [int64]0
$allSizesKnown = $true
foreach ($entry in $downloadPlan) {
    $size = Get-RemoteFileSize $entry.Item.Url
    $entry.Item | Add-Member -MemberType NoteProperty -Name SizeBytes -Value $size -Force
    if ($size -gt 0) {
        $totalBytes += [int64]$size
        Write-Output (""Size: $($entry.Item.Name) = "" + (Format-Bytes $size))
    } else {
        $allSizesKnown = $false
        Write-Output (""Size: $($entry.Item.Name) = unknown"")
    }
}
if ($allSizesKnown -and $totalBytes -gt 0) {
    Write-Output (""Total download size: "" + (Format-Bytes $totalBytes))
} else {
    Write-Output 'Total download size: unknown for at least one package; progress will be estimated by package count.'
}

$dependencyPaths = @()
$completedBytes = [int64]0
for ($downloadIndex = 0; $downloadIndex -lt $downloadPlan.Count; $downloadIndex++) {
    $entry = $downloadPlan[$downloadIndex]
    $downloadedPath = Download-StorePackage $entry.Item ($downloadIndex + 1) $downloadPlan.Count $completedBytes $totalBytes $allSizesKnown
    if ($entry.Kind -eq 'Dependency') { $dependencyPaths += $downloadedPath }
    else { $packagePath = $downloadedPath }
    if ($entry.Item.SizeBytes -gt 0) { $completedBytes += [int64]$entry.Item.SizeBytes }
    elseif (Test-Path -LiteralPath $downloadedPath) { $completedBytes += [int64]((Get-Item -LiteralPath $downloadedPath).Length) }
}
Write-CodexProgress 78 'Offline package download complete; registering Codex'
Install-CodexMsixPackage $packagePath $dependencyPaths
Write-CodexProgress 90 'Codex registered; waiting for Windows app list'
$pkg = Wait-ForInstalledCodex
Write-CodexProgress 95 'Launching Codex'
Start-InstalledCodex $pkg

Write-Output 'Codex offline package was silently installed and launched.'
Write-Output ""Package: $packagePath""
Write-Output ""Install location: $($pkg.InstallLocation)""
Write-Output ""Package family: $($pkg.PackageFamilyName)""
exit 0
";
                // A new GUID-based file name in the temp folder keeps two concurrent runs from
                // overwriting each other's script.
                var path = Path.Combine(Path.GetTempPath(), "codex-offline-" + Guid.NewGuid().ToString("n") + ".ps1");
                // The byte order mark makes Windows PowerShell read the file as UTF-8. Without it,
                // the non-ASCII text in the script would be decoded with the system code page.
                File.WriteAllText(path, script, new UTF8Encoding(true));
                int exit;
                try
                {
                    // -ExecutionPolicy Bypass lets the unsigned temporary script run. Setting
                    // $ProgressPreference to SilentlyContinue stops progress records from the web
                    // cmdlets, so standard output carries only the script's own lines. Single
                    // quotes in the path are doubled because the path sits inside a single-quoted
                    // PowerShell string. The {{ and }} are interpolated-string escapes that
                    // produce literal braces.
                    var command = $"-NoProfile -ExecutionPolicy Bypass -Command \"& {{ $ProgressPreference='SilentlyContinue'; & '{path.Replace("'", "''")}' }}\"";
                    // Returns the script's exit code after the child has exited. On the way, the
                    // CODEX_PROGRESS and PROGRESS lines become bar updates and the other output
                    // lines become log entries. Inside the script, an Add-AppxPackage failure is
                    // tolerated only when a Codex package is already registered and the error
                    // names an already-installed or higher-version case.
                    exit = RunProcessAndWaitWithProgress("powershell.exe", command, 2400, "install-codex");
                    // The script reaches its final exit 0 only after registration and launch, so
                    // any other code is turned into an exception for the shared catch.
                    if (exit != 0)
                    {
                        throw new InvalidOperationException("离线安装失败，退出码 " + exit + "。");
                    }
                }
                finally
                {
                    // Runs on success, failure and timeout alike. A failed delete is ignored so it
                    // cannot replace the real result or error.
                    try { File.Delete(path); } catch { }
                }
                // Reached only with exit code 0. done = true with error = false closes the bar as
                // a success; the empty meta clears the last script message.
                PostProgress("离线安装完成", 100, "", false, true, false);
                PostStep("install-codex", "success");
                PostStatus("Codex 离线安装完成");
                PostToast("Codex 离线安装完成", false);
                PostLog("Codex 离线安装完成。", "ok");
            }
            catch (Exception ex)
            {
                // The exception message becomes both the progress meta and the toast. done = true
                // with error = true closes the bar in the failed state.
                PostProgress("离线安装失败", 100, ex.Message, false, true, true);
                PostStep("install-codex", "error");
                PostStatus("离线安装失败");
                PostToast(ex.Message, true);
                PostLog("离线安装 Codex 失败: " + ex.Message, "error");
            }
        }

        /// <summary>
        /// Called inside Task.Run under RunLauncherOperationAsync, so it runs on a pool thread
        /// while the launcher-operation flag is held.
        /// </summary>
        private void ImportTokensFromCcSwitch()
        {
            try
            {
                var summary = _tokenVault.ImportFromCcSwitch();
                // Quiet refresh: if building the route view fails, the page gets an empty route
                // list instead of a toast, and the import result is still reported below.
                RefreshRoutesUi(true);
                var message = $"第三方 API 导入完成：导入 {summary.Imported} 条，跳过 {summary.Skipped} 条。";
                PostToast(message, false);
                PostLog(message, "ok");
            }
            catch (Exception ex)
            {
                PostToast("第三方 API 导入失败。", true);
                // The toast uses fixed text, and only the log gets the exception message, passed
                // through PublicMessageSanitizer first.
                PostLog("第三方 API 导入失败: " + PublicMessageSanitizer.Sanitize(ex.Message), "error");
            }
        }

        /// <summary>
        /// The percent is passed through unscaled, unlike the restore handlers. A null percent
        /// turns the bar indeterminate.
        /// </summary>
        private void HandleConversationBackupProgress(ConversationOperationProgress progress)
        {
            var percent = GetConversationProgressPercent(progress);
            var meta = GetConversationProgressMeta(progress);
            PostProgress("备份对话", percent, meta, indeterminate: !percent.HasValue);
        }

        private void StopCodexForOperation()
        {
            _codex.StopCodex();
        }

        private void HandleConversationRestoreProgress(ConversationOperationProgress progress)
        {
            var percent = GetConversationProgressPercent(progress);
            // Restore maps the operation's 0–100 onto 10–90 of the bar. For example, 50 becomes 10
            // + 40 = 50 and 100 becomes 90. A null percent stays null, which sets indeterminate.
            double? overall = percent.HasValue ? 10 + percent.Value * 0.8 : (double?)null;
            PostProgress("恢复对话", overall, GetConversationProgressMeta(progress), indeterminate: !overall.HasValue);
        }

        private void StopCodexForRestore()
        {
            _codex.StopCodex();
        }

        private void HandleSidebarRestoreProgress(ConversationOperationProgress progress)
        {
            var percent = GetConversationProgressPercent(progress);
            // Uses the same 10 + 0.8 × percent mapping as conversation restore, so 0 shows as 10
            // and 100 as 90.
            double? overall = percent.HasValue ? 10 + percent.Value * 0.8 : (double?)null;
            PostProgress("恢复侧边栏对话", overall, GetConversationProgressMeta(progress), indeterminate: !overall.HasValue);
        }

        private CodexProcessService.CodexInstallInfo FindCodexInstallInfo()
        {
            return _codex.FindInstall();
        }

    }
}
