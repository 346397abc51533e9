# Stand-in for the portable package's start script. It starts the game client only when
# the patch recorded in the client folder's patch.json (see the update stand-in beside it) is the one the
# launcher verified, and the server address is usable; otherwise it prints the blocked status and
# reason. The game client's stand-in is started by stubs/scripts/start-client.ps1, copied beside
# this script.
param([Parameter(Mandatory)][string]$ClientRoot, [Parameter(Mandatory)][string]$ServerHost, [int]$LoginPort,
    [Parameter(Mandatory)][string]$ExpectedPackageId, [Parameter(Mandatory)][string]$ExpectedArchiveSha256)
$ErrorActionPreference = 'Stop'
$marker = Join-Path $ClientRoot 'patch.json'
$installed = if (Test-Path $marker) { Get-Content $marker -Raw | ConvertFrom-Json }
$reason = if ($installed.packageId -ne $ExpectedPackageId -or $installed.archiveSha256 -ne $ExpectedArchiveSha256) { 'the installed patch is not the verified one.' }
    elseif ($LoginPort -lt 1 -or $LoginPort -gt 65535 -or [Uri]::CheckHostName($ServerHost) -eq 'Unknown') { "the server address $ServerHost`:$LoginPort is invalid." }
if ($reason) { 'AF_LAUNCH_STATUS=blocked'; "Launch blocked: $reason"; exit 2 }
& (Join-Path $PSScriptRoot 'start-client.ps1') -ClientRoot $ClientRoot
exit $LASTEXITCODE
