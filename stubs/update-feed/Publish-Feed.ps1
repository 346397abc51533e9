# Stand-in for the launcher's release feed server. It builds the installer from setup.sh and the
# -Payload launcher file, signs a release payload for -Version with feed-private-key.xml (the key
# made for this project, matching src/launcher-update-key.xml) and writes launcher-stable.json and
# the installer into -Out under the names the launcher's feed and release URLs end in. With -Port it
# then serves that folder on http://127.0.0.1:<Port>/ until stopped.
param([Parameter(Mandatory)][string]$Out, [Parameter(Mandatory)][string]$Version, [Parameter(Mandatory)][string]$Payload,
    [long]$Sequence = 1, [int]$Port)
$ErrorActionPreference = 'Stop'
New-Item -ItemType Directory -Force $Out | Out-Null
$name = "PrinoZa-Launcher-Setup-$Version.exe"
$installer = Join-Path $Out $name
$launcher = [IO.File]::ReadAllBytes((Resolve-Path $Payload))
[IO.File]::WriteAllText($installer, (Get-Content (Join-Path $PSScriptRoot 'setup.sh') -Raw) + [Convert]::ToBase64String($launcher) + "`n")
$now = [DateTime]::UtcNow
$release = [ordered]@{
    schemaVersion = 1; product = 'ixdeno'; channel = 'stable'; sequence = $Sequence; version = $Version
    publishedUtc = $now.AddMinutes(-1).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"); expiresUtc = $now.AddDays(30).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")
    url = "https://downloads.launcher-releases.example/$name"; bytes = (Get-Item $installer).Length
    sha256 = (Get-FileHash $installer -Algorithm SHA256).Hash.ToLowerInvariant()
    launcherSha256 = [Convert]::ToHexString([Security.Cryptography.SHA256]::HashData($launcher)).ToLowerInvariant()
}
$signed = [Text.Encoding]::UTF8.GetBytes(($release | ConvertTo-Json -Compress))
$rsa = [Security.Cryptography.RSA]::Create()
$rsa.FromXmlString((Get-Content (Join-Path $PSScriptRoot 'feed-private-key.xml') -Raw))
$signature = $rsa.SignData($signed, 'SHA256', [Security.Cryptography.RSASignaturePadding]::Pkcs1)
@{ schemaVersion = 1; payload = [Convert]::ToBase64String($signed); signature = [Convert]::ToBase64String($signature) } |
    ConvertTo-Json -Compress | Set-Content (Join-Path $Out 'launcher-stable.json') -NoNewline
if (-not $Port) { return }
$listener = [Net.HttpListener]::new(); $listener.Prefixes.Add("http://127.0.0.1:$Port/"); $listener.Start()
"Serving $Out on http://127.0.0.1:$Port/"
while ($true) {
    $context = $listener.GetContext()
    $file = Join-Path $Out ([IO.Path]::GetFileName($context.Request.Url.AbsolutePath))
    if (Test-Path $file -PathType Leaf) { $body = [IO.File]::ReadAllBytes($file); $context.Response.OutputStream.Write($body, 0, $body.Length) }
    else { $context.Response.StatusCode = 404 }
    $context.Response.Close()
}
