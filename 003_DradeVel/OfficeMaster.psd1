#
# Module manifest of the gateway cmdlets (DradeVel.dll).
#
@{
RootModule = 'DradeVel.dll'
ModuleVersion = '1.0.0'
GUID = '5b0f3c1e-7d2a-4c39-9a64-2f1e8b7c4d10'
Description = 'Cmdlets that query and configure the gateway box'
PowerShellVersion = '5.1'
CmdletsToExport = '*'
FunctionsToExport = @()
VariablesToExport = @()
AliasesToExport = @()
}
