# Stand-in for the portable package's update script, which checks and installs game client
# patches. Its feed is the folder patch-feed beside this script: the FeedUrl's file name there is a
# manifest {"packageId", "channel", "archive"} pinned by -FeedSha256, or signed by -FeedPublicKey
# (RSA-SHA256 in "<manifest>.sig") for -Channel. The archive (a zip beside it) is expanded into the
# client folder, and patch.json there records the installed package. It prints the AF_UPDATE_*
# lines the launcher reads, or "Update failed: <reason>" with exit code 1.
param([Parameter(Mandatory)][string]$ClientRoot, [Parameter(Mandatory)][string]$FeedUrl, [string]$FeedSha256,
    [string]$FeedPublicKey, [string]$Channel, [switch]$CheckOnly)
$ErrorActionPreference = 'Stop'
function Fail([string]$Reason) { "Update failed: $Reason"; exit 1 }
$feed = Join-Path $PSScriptRoot 'patch-feed'
$manifestPath = Join-Path $feed ([Uri]$FeedUrl).Segments[-1]
if (-not (Test-Path $manifestPath -PathType Leaf)) { Fail "the patch feed $FeedUrl is unavailable." }
$bytes = [IO.File]::ReadAllBytes($manifestPath)
$manifest = [Text.Encoding]::UTF8.GetString($bytes) | ConvertFrom-Json
if ($FeedPublicKey) {
    $rsa = [Security.Cryptography.RSA]::Create(); $rsa.FromXmlString($FeedPublicKey)
    $signature = "$manifestPath.sig"
    if (-not (Test-Path $signature) -or -not $rsa.VerifyData($bytes, [IO.File]::ReadAllBytes($signature), 'SHA256', [Security.Cryptography.RSASignaturePadding]::Pkcs1)) { Fail 'the patch feed signature is invalid.' }
    if ($manifest.channel -cne $Channel) { Fail "the patch feed is not for channel $Channel." }
} elseif ([Convert]::ToHexString([Security.Cryptography.SHA256]::HashData($bytes)) -ne $FeedSha256) { Fail 'the patch feed does not match its pinned SHA-256.' }
$archive = Join-Path $feed $manifest.archive
if (-not (Test-Path $archive -PathType Leaf)) { Fail "the patch archive $($manifest.archive) is missing." }
$required = @{ packageId = $manifest.packageId; archiveSha256 = (Get-FileHash $archive -Algorithm SHA256).Hash.ToLowerInvariant() }
$marker = Join-Path $ClientRoot 'patch.json'
$installed = if (Test-Path $marker) { Get-Content $marker -Raw | ConvertFrom-Json }
$state = if ($installed.packageId -eq $required.packageId -and $installed.archiveSha256 -eq $required.archiveSha256) { 'current' }
    elseif ($CheckOnly) { 'available' }
    else {
        Expand-Archive $archive -DestinationPath $ClientRoot -Force
        $required | ConvertTo-Json | Set-Content $marker
        $installed = $required
        'installed'
    }
if ($installed) { "AF_UPDATE_INSTALLED=verified packageId=$($installed.packageId) archiveSha256=$($installed.archiveSha256)" }
"AF_UPDATE_REQUIRED=authenticated packageId=$($required.packageId) archiveSha256=$($required.archiveSha256)"
"AF_UPDATE_STATUS=$state packageId=$($required.packageId)"
"AF_UPDATE_IDENTITY=packageId=$($required.packageId) archiveSha256=$($required.archiveSha256)"
