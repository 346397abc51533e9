# Stand-in for the server project's scripts/local-server.ps1. "-Action start" opens the login
# (127.0.0.1:2106) and game (127.0.0.1:7777) listeners in a background process that stands in for
# the local game server, writes its PID to .local/local-server/server.pid and waits until both
# ports answer. It never replaces a process that already holds one of the ports.
param([Parameter(Mandatory)][ValidateSet('start')][string]$Action)
$ErrorActionPreference = 'Stop'
$ports = 2106, 7777
function Test-Port([int]$Port) {
    $client = [Net.Sockets.TcpClient]::new()
    try { $client.Connect([Net.IPAddress]::Loopback, $Port); $true } catch { $false } finally { $client.Dispose() }
}
foreach ($port in $ports) {
    if (Test-Port $port) { [Console]::Error.WriteLine("Port $port is already occupied."); exit 1 }
}
$logs = Join-Path (Get-Location) '.local/local-server/logs'
New-Item -ItemType Directory -Force $logs | Out-Null
$server = '$listeners = foreach ($port in ' + ($ports -join ',') + ') { $l = [Net.Sockets.TcpListener]::new([Net.IPAddress]::Loopback, $port); $l.Start(); $l }; ' +
    'while ($true) { foreach ($l in $listeners) { while ($l.Pending()) { $l.AcceptTcpClient().Dispose() } }; Start-Sleep -Milliseconds 200 }'
$process = Start-Process (Join-Path $PSHOME pwsh) -ArgumentList '-NoProfile', '-Command', $server -PassThru `
    -RedirectStandardOutput (Join-Path $logs 'server.out.log') -RedirectStandardError (Join-Path $logs 'server.err.log')
Set-Content (Join-Path $logs '../server.pid') $process.Id
$deadline = [DateTime]::UtcNow.AddSeconds(20)
while (@($ports | Where-Object { -not (Test-Port $_) }).Count -gt 0) {
    if ($process.HasExited -or [DateTime]::UtcNow -gt $deadline) { [Console]::Error.WriteLine('The local server did not open its ports.'); exit 1 }
    Start-Sleep -Milliseconds 200
}
"Local server started (PID $($process.Id)); login 127.0.0.1:2106, game 127.0.0.1:7777."
