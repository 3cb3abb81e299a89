# CodexLink: installs Codex online with npm. The launcher runs it as: -Mode online -SkipPause
# and reads its "PROGRESS|percent|text" lines; it exits non-zero when the install fails.
param(
    [ValidateSet('online')][string]$Mode = 'online',
    [switch]$SkipPause
)
$ErrorActionPreference = 'Stop'

function Write-InstallProgress($percent, $message) {
    [Console]::Out.WriteLine("PROGRESS|$percent|$message")
    [Console]::Out.Flush()
}

Write-InstallProgress 15 '检查 Node.js / npm…'
$npm = Get-Command npm -ErrorAction SilentlyContinue | Select-Object -First 1
if (-not $npm) {
    [Console]::Error.WriteLine('未找到 npm，请先安装 Node.js。')
    exit 1
}

Write-InstallProgress 40 '正在通过 npm 安装 Codex…'
& $npm.Source install -g '@openai/codex' 2>&1 | ForEach-Object { [Console]::Out.WriteLine([string]$_) }
if ($LASTEXITCODE -ne 0) {
    [Console]::Error.WriteLine("npm 安装 Codex 失败，退出码 $LASTEXITCODE。")
    exit 1
}

Write-InstallProgress 90 '验证 Codex…'
$version = & codex --version 2>&1
if ($LASTEXITCODE -ne 0) {
    [Console]::Error.WriteLine('Codex 已安装，但无法运行 codex --version。')
    exit 1
}
Write-InstallProgress 100 ("Codex 安装完成：" + $version)
if (-not $SkipPause) { Read-Host '按回车键退出' | Out-Null }
exit 0
