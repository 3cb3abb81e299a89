# Stand-in for the Windows Appx PowerShell module on Linux: manifest for the
# file-based package registry in Appx.psm1 (auto-loaded from PSModulePath).
@{
    RootModule        = 'Appx.psm1'
    ModuleVersion     = '1.0.0'
    GUID              = '6f0b8a43-7d2e-4c1a-9a57-3b1c2d4e5f60'
    Author            = 'CodexLink stand-in'
    Description       = 'Stand-in for the Windows Appx module (Add/Get/Remove-AppxPackage, Get-AppPackageLog).'
    PowerShellVersion = '7.0'
    FunctionsToExport = @('Add-AppxPackage', 'Get-AppxPackage', 'Remove-AppxPackage', 'Get-AppPackageLog')
    CmdletsToExport   = @()
    VariablesToExport = @()
    AliasesToExport   = @()
}
