# AVPN setup recovery helper (Windows PowerShell 5.1), started by AVPN-Setup.exe.
# Capture: records the AVPN-VPN service as it is before setup in service-before.json, exit 0.
# Repair: puts the service back as recorded, then writes service-rollback.completed, exit 72.
param(
    [Parameter(Mandatory = $true)][ValidateSet('Capture', 'Repair')][string]$Action,
    [Parameter(Mandatory = $true)][string]$BootstrapSession
)
$ErrorActionPreference = 'Stop'
try
{
    . (Join-Path $PSScriptRoot 'installer-bootstrap.ps1')
    $transaction = Get-BootstrapTransaction $BootstrapSession
    $snapshot = Join-Path $transaction 'service-before.json'
    $service = Get-CimInstance -ClassName Win32_Service -Filter "Name='AVPN-VPN'"
    if ($Action -eq 'Capture')
    {
        $state = @{ Exists = $null -ne $service }
        if ($service)
        {
            $state.PathName = $service.PathName
            $state.StartMode = (Get-Service -Name 'AVPN-VPN').StartType.ToString()
        }
        Write-BootstrapMarker $snapshot (ConvertTo-Json $state)
        exit 0
    }
    $before = [System.IO.File]::ReadAllText($snapshot) | ConvertFrom-Json
    if (-not $before.Exists)
    {
        if ($service -and (Invoke-CimMethod -InputObject $service -MethodName Delete).ReturnValue -ne 0)
        {
            throw 'AVPN service could not be removed.'
        }
    }
    elseif (-not $service)
    {
        New-Service -Name 'AVPN-VPN' -BinaryPathName $before.PathName -StartupType $before.StartMode | Out-Null
    }
    else
    {
        if ((Invoke-CimMethod -InputObject $service -MethodName Change -Arguments @{ PathName = $before.PathName }).ReturnValue -ne 0)
        {
            throw 'AVPN service path could not be restored.'
        }
        Set-Service -Name 'AVPN-VPN' -StartupType $before.StartMode
    }
    Write-BootstrapMarker (Join-Path $transaction 'service-rollback.completed') 'avpn-service-rollback-v1'
    exit 72
}
catch
{
    exit 1
}
