# Stand-in for two things Windows PowerShell does through Windows itself, dot-sourced by stubs/bin/powershell.exe
# into every -Command session on Linux.

# Unblock-File clears a download's Zone.Identifier stream. Linux files have none (PowerShell 7's cmdlet throws here).
function global:Unblock-File {
    [CmdletBinding()]
    param([Parameter(ValueFromPipeline)][string[]]$Path, [string[]]$LiteralPath)
}

# Start-Process goes through the Windows shell: 'shell:AppsFolder\<package family>!<application id>' starts that
# application of a package registered with the Appx stand-in, and the new process gets a console of its own
# instead of holding the caller's standard streams.
function global:Start-Process {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$FilePath, [Parameter(Position = 1)][string[]]$ArgumentList)
    if ($FilePath -match '^shell:AppsFolder\\(?<family>[^!]+)!(?<app>.+)$') {
        $family, $app, $exe = $Matches['family'], $Matches['app'], $null
        $pkg = @(Get-AppxPackage | Where-Object PackageFamilyName -eq $family)[0]
        if ($pkg) {
            [xml]$manifest = Get-Content -LiteralPath (Join-Path $pkg.InstallLocation 'AppxManifest.xml') -Raw
            $entry = @($manifest.SelectNodes("//*[local-name()='Application']") | Where-Object Id -eq $app)[0]
            if ($entry) { $exe = Join-Path $pkg.InstallLocation ($entry.Executable -replace '\\', '/') }
        }
        if (-not $exe -or -not (Test-Path -LiteralPath $exe -PathType Leaf)) {
            Write-Error "This command cannot be run because no registered application is $FilePath."
            return
        }
        $FilePath = $exe
    }
    # sh stays the new process's parent (no exec), so once it ends it is reaped at once, as Windows forgets an
    # ended process, instead of lingering as a zombie until init collects the orphan.
    $psi = [Diagnostics.ProcessStartInfo]::new('/bin/sh')
    $target = (Get-Command -Name $FilePath -CommandType Application -ErrorAction Stop | Select-Object -First 1).Source
    foreach ($arg in @('-c', 'exec </dev/null >/dev/null 2>&1; "$0" "$@"; exit $?', $target) + @($ArgumentList | Where-Object { $_ })) {
        $psi.ArgumentList.Add([string]$arg)
    }
    [void][Diagnostics.Process]::Start($psi)
}
