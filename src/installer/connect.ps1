# Abre o DALTAVEL no Moonlight a partir de um link daltavel://HOST[:PORTA]/APP
param([string]$Link)
$uri = [Uri]$Link
$app = [Uri]::UnescapeDataString($uri.AbsolutePath.Trim('/'))
if (-not $app) { $app = 'Desktop' }
& "$PSScriptRoot/Moonlight/Moonlight.exe" stream $uri.Authority $app
