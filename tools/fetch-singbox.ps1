# Скачивает VPN-движок: sing-box (windows-amd64) и wintun.dll в %LOCALAPPDATA%\CyviFen\runtime (AppPaths.RuntimeDir).
$ErrorActionPreference = 'Stop'
$singBox = '1.12.0'
$wintun = '0.14.1'
$runtime = Join-Path $env:LOCALAPPDATA 'CyviFen\runtime'
$tmp = Join-Path ([IO.Path]::GetTempPath()) 'cyvifen-runtime'
New-Item -ItemType Directory -Force $runtime, $tmp | Out-Null

$name = "sing-box-$singBox-windows-amd64"
Invoke-WebRequest "https://github.com/SagerNet/sing-box/releases/download/v$singBox/$name.zip" -OutFile "$tmp\sing-box.zip"
Expand-Archive "$tmp\sing-box.zip" $tmp -Force
Copy-Item "$tmp\$name\sing-box.exe" $runtime -Force

Invoke-WebRequest "https://www.wintun.net/builds/wintun-$wintun.zip" -OutFile "$tmp\wintun.zip"
Expand-Archive "$tmp\wintun.zip" $tmp -Force
Copy-Item "$tmp\wintun\bin\amd64\wintun.dll" $runtime -Force

Remove-Item $tmp -Recurse -Force
Write-Host "sing-box $singBox и wintun $wintun лежат в $runtime"
