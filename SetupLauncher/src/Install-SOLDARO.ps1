# Run by SetupLauncher from the folder it unpacked SOLDARO.Setup.zip to: checks the payload beside
# it, copies it to Program Files\SOLDARO\Guardian and registers and starts the service
# TT24GuardianPilot with sc.exe. -CheckOnly stops after the check and changes nothing. Any failure
# exits 1, which the launcher shows as its dialog.
param([switch]$CheckOnly)
$ErrorActionPreference = 'Stop'
try {
    $payload = 'GuardianService.exe', 'Collect.ps1', 'Guardian.json' | ForEach-Object { Join-Path $PSScriptRoot $_ }
    $missing = $payload | Where-Object { -not (Test-Path -LiteralPath $_) }
    if ($missing) { throw "Missing from the setup: $($missing -join ', ')" }
    if ($CheckOnly) { exit 0 }
    $target = Join-Path (Join-Path $env:ProgramFiles 'SOLDARO') 'Guardian'
    New-Item -ItemType Directory -Force -Path $target | Out-Null
    Copy-Item -LiteralPath $payload -Destination $target -Force
    # The quotes keep a binPath with spaces one path for the service control manager.
    & sc.exe create TT24GuardianPilot binPath= "`"$(Join-Path $target 'GuardianService.exe')`"" start= auto
    if ($LASTEXITCODE -ne 0) { throw "sc.exe create failed with code $LASTEXITCODE" }
    & sc.exe start TT24GuardianPilot
    if ($LASTEXITCODE -ne 0) { throw "sc.exe start failed with code $LASTEXITCODE" }
    exit 0
} catch {
    [Console]::Error.WriteLine($_)
    exit 1
}
