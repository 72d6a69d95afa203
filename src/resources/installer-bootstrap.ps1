# AVPN setup recovery helper, bootstrap session part (Windows PowerShell 5.1).
# Dot-sourced by installer-service.ps1 from its own folder.

function Get-BootstrapTransaction([string]$Session)
{
    if ($Session -cnotmatch '^[0-9a-f]{32}$') { throw 'Invalid bootstrap session.' }
    return Join-Path $env:ProgramFiles ('AVPN-Setup-' + $Session)
}

# Writes exactly $Text (UTF-8, no BOM, no newline) and never over an existing file.
function Write-BootstrapMarker([string]$Path, [string]$Text)
{
    $bytes = (New-Object System.Text.UTF8Encoding($false)).GetBytes($Text)
    $stream = New-Object System.IO.FileStream($Path, [System.IO.FileMode]::CreateNew, [System.IO.FileAccess]::Write, [System.IO.FileShare]::None)
    try
    {
        $stream.Write($bytes, 0, $bytes.Length)
        $stream.Flush($true)
    }
    finally
    {
        $stream.Dispose()
    }
}
