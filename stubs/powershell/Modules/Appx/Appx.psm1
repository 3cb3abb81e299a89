# Stand-in for the Windows Appx module on Linux. Registered packages are JSON
# files under $env:CODEXLINK_APPX_ROOT (default ~/.local/share/codexlink-appx):
#   registered/<Name>.json   one per registered package
#   packages/<Name>_<Ver>/   where .msix/.appx(bundle) files are extracted
#   logs/<ActivityId>.json   deployment errors, read by Get-AppPackageLog

function Get-AppxRoot {
    if ($env:CODEXLINK_APPX_ROOT) { return $env:CODEXLINK_APPX_ROOT }
    return (Join-Path $HOME '.local/share/codexlink-appx')
}

function Get-AppxDir([string]$Name) {
    $dir = Join-Path (Get-AppxRoot) $Name
    [void][IO.Directory]::CreateDirectory($dir)
    return $dir
}

# Publisher id as Windows computes it: Crockford base32 of the first 8 bytes
# of SHA-256 over the UTF-16LE publisher, padded to 65 bits -> 13 chars.
function Get-AppxPublisherId([string]$Publisher) {
    $hash = [Security.Cryptography.SHA256]::HashData([Text.Encoding]::Unicode.GetBytes($Publisher))
    $bits = (-join ($hash[0..7] | ForEach-Object { [Convert]::ToString($_, 2).PadLeft(8, '0') })) + '0'
    $alphabet = '0123456789abcdefghjkmnpqrstvwxyz'
    return -join (0..12 | ForEach-Object { $alphabet[[Convert]::ToInt32($bits.Substring($_ * 5, 5), 2)] })
}

# Records a log entry and throws a terminating error carrying the HRESULT and ActivityId.
function Stop-AppxDeployment($Cmdlet, [int]$HResult, [string]$Reason, [string]$Detail) {
    $activity = [guid]::NewGuid()
    $hr = '0x{0:X8}' -f $HResult
    $entries = @(
        [pscustomobject]@{ TimeCreated = Get-Date; ActivityId = $activity; Id = 404; Message = "error $hr`: $Reason" }
        [pscustomobject]@{ TimeCreated = Get-Date; ActivityId = $activity; Id = 401; Message = $Detail }
    )
    $entries | ConvertTo-Json | Set-Content -LiteralPath (Join-Path (Get-AppxDir 'logs') "$activity.json") -Encoding utf8
    $message = "Deployment failed with HRESULT: $hr, $Reason`n$Detail`nNOTE: For additional information, look for [ActivityId] $activity in the Event Log or use the command line Get-AppPackageLog -ActivityID $activity"
    $ex = [Runtime.InteropServices.COMException]::new($message, $HResult)
    $ex | Add-Member -NotePropertyName ActivityId -NotePropertyValue $activity
    $Cmdlet.ThrowTerminatingError([Management.Automation.ErrorRecord]::new($ex, 'DeploymentError', 'WriteError', $null))
}

function Read-AppxIdentity([string]$ManifestPath) {
    try {
        [xml]$xml = Get-Content -LiteralPath $ManifestPath -Raw
        $id = $xml.SelectSingleNode("/*[local-name()='Package']/*[local-name()='Identity']")
    } catch { $id = $null }
    if (-not $id -or -not $id.Name -or -not $id.Version -or -not $id.Publisher) { return $null }
    $arch = if ($id.ProcessorArchitecture) { ([string]$id.ProcessorArchitecture).ToLowerInvariant() } else { 'neutral' }
    return @{ Name = [string]$id.Name; Version = [string]$id.Version; Publisher = [string]$id.Publisher; Arch = $arch }
}

# Extracts a .msix/.appx (or the matching package inside a bundle) into a new folder.
function Expand-AppxFile([string]$File, [string]$Arch) {
    $tmp = Join-Path (Get-AppxDir 'packages') (".tmp-" + [guid]::NewGuid())
    $out = $null
    try {
        [IO.Compression.ZipFile]::ExtractToDirectory($File, $tmp)
        if ($File -notmatch '(?i)bundle$') { $out = $tmp; return $out }
        $inner = @(Get-ChildItem -LiteralPath $tmp -File | Where-Object { $_.Extension -in '.msix', '.appx' })
        $bundleManifest = Join-Path $tmp 'AppxMetadata/AppxBundleManifest.xml'
        if (Test-Path -LiteralPath $bundleManifest) {
            [xml]$xml = Get-Content -LiteralPath $bundleManifest -Raw
            $names = @($xml.SelectNodes("//*[local-name()='Package']") |
                Where-Object { $_.Type -ne 'resource' -and ([string]$_.Architecture).ToLowerInvariant() -in @($Arch, 'neutral') } |
                ForEach-Object { [string]$_.FileName })
            $inner = @($names | ForEach-Object { $n = $_; $inner | Where-Object Name -eq $n })
        } else {
            $inner = @($inner | Where-Object { $_.Name -match "(?i)_($Arch|neutral)[_.]" })
        }
        if ($inner.Count -gt 0) {
            [IO.Compression.ZipFile]::ExtractToDirectory($inner[0].FullName, "$tmp-pkg")
            $out = "$tmp-pkg"
        }
        return $out
    } finally {                                        # keep only the folder we return
        if ($out -ne $tmp) { Remove-Item -LiteralPath $tmp -Recurse -Force -ErrorAction SilentlyContinue }
        if (-not $out) { Remove-Item -LiteralPath "$tmp-pkg" -Recurse -Force -ErrorAction SilentlyContinue }
    }
}

function Register-AppxPath($Cmdlet, [string]$Path, [bool]$IsDependency, [bool]$ForceShutdown = $false) {
    $full = [IO.Path]::TrimEndingDirectorySeparator($Cmdlet.SessionState.Path.GetUnresolvedProviderPathFromPSPath($Path))
    $hostArch = [Runtime.InteropServices.RuntimeInformation]::OSArchitecture.ToString().ToLowerInvariant()
    $what = if ($IsDependency) { 'dependency' } else { 'package' }
    $badCode, $badReason = if ($IsDependency) { 0x80073CF3, 'Package failed updates, dependency or conflict validation.' }
                           else { 0x80073CF0, 'Package could not be opened.' }
    $extracted = $null
    if (Test-Path -LiteralPath $full -PathType Container) {
        $dir = $full
    } elseif ((Test-Path -LiteralPath $full -PathType Leaf) -and (Split-Path -Leaf $full) -ieq 'AppxManifest.xml') {
        $dir = Split-Path -Parent $full
    } elseif ((Test-Path -LiteralPath $full -PathType Leaf) -and $full -match '(?i)\.(msix|appx|msixbundle|appxbundle)$') {
        try { $extracted = Expand-AppxFile $full $hostArch } catch { $extracted = $null }
        if (-not $extracted) { Stop-AppxDeployment $Cmdlet $badCode $badReason "The $what file $full is not a readable package (or has none for architecture $hostArch)." }
        $dir = $extracted
    } else {
        Stop-AppxDeployment $Cmdlet $badCode $badReason "The $what path $full does not exist or is not a package."
    }
    $identity = Read-AppxIdentity (Join-Path $dir 'AppxManifest.xml')
    if (-not $identity) {
        if ($extracted) { Remove-Item -LiteralPath $extracted -Recurse -Force }
        Stop-AppxDeployment $Cmdlet 0x80080204 "The package manifest is not valid." "No readable AppxManifest.xml with an Identity in $full."
    }
    if ($identity.Arch -notin @('neutral', 'x86', $hostArch) -and -not ($hostArch -eq 'arm64' -and $identity.Arch -eq 'x64')) {
        if ($extracted) { Remove-Item -LiteralPath $extracted -Recurse -Force }
        Stop-AppxDeployment $Cmdlet 0x80073D10 "The package is not supported on this processor architecture." "$($identity.Name) is built for $($identity.Arch); this machine is $hostArch."
    }
    $old = Join-Path (Get-AppxDir 'registered') "$($identity.Name).json"
    if (Test-Path -LiteralPath $old) {
        $previous = Get-Content -LiteralPath $old -Raw | ConvertFrom-Json
        if ($ForceShutdown) {                          # -ForceApplicationShutdown: end what runs from the package
            $running = @(Get-Process | Where-Object { $_.Path -and $_.Path.StartsWith($previous.InstallLocation.TrimEnd('/') + '/') })
            $running | Stop-Process -Force -ErrorAction SilentlyContinue
            $running | Wait-Process -Timeout 5 -ErrorAction SilentlyContinue
        }
        Remove-AppxRegistration $previous $dir
    }
    if ($extracted) {
        $dir = Join-Path (Get-AppxDir 'packages') "$($identity.Name)_$($identity.Version)"
        if (Test-Path -LiteralPath $dir) { Remove-Item -LiteralPath $dir -Recurse -Force }
        Move-Item -LiteralPath $extracted -Destination $dir
    }
    $savedExit = $global:LASTEXITCODE                 # resolve symlinks; keep callers' exit code
    try { $real = & realpath -e -- $dir 2>$null; if ($LASTEXITCODE -eq 0 -and $real) { $dir = [string]$real } } catch { }
    $global:LASTEXITCODE = $savedExit
    $publisherId = Get-AppxPublisherId $identity.Publisher
    $archName = @{ x64 = 'X64'; x86 = 'X86'; arm64 = 'Arm64'; arm = 'Arm'; neutral = 'Neutral' }[$identity.Arch]
    [ordered]@{
        Name              = $identity.Name
        Publisher         = $identity.Publisher
        Architecture      = if ($archName) { $archName } else { $identity.Arch }
        Version           = $identity.Version
        PackageFullName   = "$($identity.Name)_$($identity.Version)_$($identity.Arch)__$publisherId"
        PackageFamilyName = "$($identity.Name)_$publisherId"
        PublisherId       = $publisherId
        InstallLocation   = $dir
        IsDependency      = $IsDependency
    } | ConvertTo-Json | Set-Content -LiteralPath $old -Encoding utf8
}

# Drops a registration; deletes its folder only if it was extracted by us.
function Remove-AppxRegistration($Package, [string]$Keep) {
    Remove-Item -LiteralPath (Join-Path (Get-AppxDir 'registered') "$($Package.Name).json") -Force -ErrorAction SilentlyContinue
    $packages = (Get-AppxDir 'packages').TrimEnd('/') + '/'
    if ($Package.InstallLocation -and $Package.InstallLocation -ne $Keep -and
        $Package.InstallLocation.StartsWith($packages) -and (Test-Path -LiteralPath $Package.InstallLocation)) {
        Remove-Item -LiteralPath $Package.InstallLocation -Recurse -Force
    }
}

function Add-AppxPackage {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory, Position = 0)][string]$Path,
        [string[]]$DependencyPath,
        [switch]$ForceApplicationShutdown,
        [switch]$Register
    )
    foreach ($dep in @($DependencyPath | Where-Object { $_ })) { Register-AppxPath $PSCmdlet $dep $true }
    Register-AppxPath $PSCmdlet $Path $false $ForceApplicationShutdown.IsPresent
}

function Get-AppxPackage {
    [CmdletBinding()]
    param(
        [Parameter(Position = 0)][string]$Name = '*',
        [switch]$AllUsers
    )
    $dir = Join-Path (Get-AppxRoot) 'registered'
    if (-not (Test-Path -LiteralPath $dir)) { return }
    Get-ChildItem -LiteralPath $dir -Filter '*.json' -File | Sort-Object Name | ForEach-Object {
        $pkg = Get-Content -LiteralPath $_.FullName -Raw | ConvertFrom-Json
        if ($pkg.Name -like $Name) { $pkg }
    }
}

function Remove-AppxPackage {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0, ValueFromPipelineByPropertyName)][Alias('PackageFullName')][string]$Package)
    process {
        $found = @(Get-AppxPackage | Where-Object PackageFullName -eq $Package)
        if ($found.Count -eq 0) { Stop-AppxDeployment $PSCmdlet 0x80073CF1 "Package was not found." "$Package is not registered." }
        $found | ForEach-Object { Remove-AppxRegistration $_ '' }
    }
}

function Get-AppPackageLog {
    [CmdletBinding()]
    param([Parameter(Position = 0)][AllowNull()][AllowEmptyString()][string]$ActivityID)
    $dir = Join-Path (Get-AppxRoot) 'logs'
    if (-not (Test-Path -LiteralPath $dir)) { return }
    $files = @(Get-ChildItem -LiteralPath $dir -Filter '*.json' -File | Sort-Object LastWriteTimeUtc -Descending)
    if ($ActivityID) { $files = @($files | Where-Object BaseName -eq ([string]$ActivityID).Trim('{}')) }
    else { $files = @($files | Select-Object -First 1) }
    $files | ForEach-Object { Get-Content -LiteralPath $_.FullName -Raw | ConvertFrom-Json }
}
