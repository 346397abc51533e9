# Stand-in for the server project's scripts/start-client.ps1. It checks the client folder as the
# real script does (version.ini at 2.7.0.2 and bin32/aion.bin), refuses a second client with the
# blocked status, and starts a stand-in for the game client: a copy of this machine's `sleep`
# named aion.bin, running from the client folder, whose PID it prints.
param([Parameter(Mandatory)][string]$ClientRoot)
$ErrorActionPreference = 'Stop'
$version = Join-Path $ClientRoot 'version.ini'
if (-not (Test-Path $version) -or -not (Select-String -Path $version -Pattern '^\s*version\s*=\s*2\.7\.0\.2\s*$' -Quiet)) {
    [Console]::Error.WriteLine('Expected an original Aion 2.7.0.2 client in ' + $ClientRoot); exit 1
}
if (-not (Test-Path (Join-Path $ClientRoot 'bin32/aion.bin'))) { [Console]::Error.WriteLine('Missing client executable bin32/aion.bin'); exit 1 }
if (Get-Process -Name 'aion.bin' -ErrorAction SilentlyContinue) {
    'AF_LAUNCH_STATUS=blocked'
    'Launch blocked: the game client is already running.'
    exit 2
}
$folder = Join-Path ([IO.Path]::GetTempPath()) ('game-client-' + [guid]::NewGuid().ToString('N'))
New-Item -ItemType Directory $folder | Out-Null
$client = Join-Path $folder 'aion.bin'
Copy-Item (Get-Command sleep -CommandType Application | Select-Object -First 1).Source $client
$process = Start-Process $client -ArgumentList 3600 -WorkingDirectory $ClientRoot -PassThru
"Aion client started (PID $($process.Id))"
