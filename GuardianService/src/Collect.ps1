# Run by GuardianService: collects a short status report of this computer as JSON and POSTs it to
# the ReportUrl of Guardian.json beside this script. -CheckOnly prints the report and sends nothing.
# Exit codes, which the service logs: 2 settings unreadable, 3 collection failed, 4 send failed.
param([switch]$CheckOnly)
$ErrorActionPreference = 'Stop'
try { $settings = Get-Content -Raw -LiteralPath (Join-Path $PSScriptRoot 'Guardian.json') | ConvertFrom-Json }
catch { [Console]::Error.WriteLine($_); exit 2 }
try {
    $report = [ordered]@{
        ComputerName = [Environment]::MachineName
        OSVersion = [Environment]::OSVersion.VersionString
        PowerShellVersion = $PSVersionTable.PSVersion.ToString()
        Time = [DateTime]::UtcNow.ToString('o')
        Drives = @(Get-PSDrive -PSProvider FileSystem | ForEach-Object { [ordered]@{ Name = $_.Name; FreeBytes = $_.Free; UsedBytes = $_.Used } })
    } | ConvertTo-Json -Depth 3
} catch { [Console]::Error.WriteLine($_); exit 3 }
if ($CheckOnly) { $report; exit 0 }
try {
    # Bytes, as Windows PowerShell would otherwise send the text as ISO-8859-1; 30 s stays well
    # within the 85 s after which the service kills the run.
    Invoke-RestMethod -Uri $settings.ReportUrl -Method Post -Body ([Text.Encoding]::UTF8.GetBytes($report)) -ContentType 'application/json; charset=utf-8' -TimeoutSec 30 -UseBasicParsing | Out-Null
} catch { [Console]::Error.WriteLine($_); exit 4 }
exit 0
