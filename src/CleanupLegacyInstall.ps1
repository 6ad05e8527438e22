# Finishes LegacyInstallCleanup: once the program has exited, deletes the files it could not
# remove. Work is Base64 of a JSON list of paths relative to the install folder; a path outside
# that folder, or one that is a link, is left alone.
param(
    [Parameter(Mandatory = $true)][int]$AppPid,
    [Parameter(Mandatory = $true)][string]$InstallDir,
    [Parameter(Mandatory = $true)][string]$Work
)
$ErrorActionPreference = 'Stop'

Wait-Process -Id $AppPid -ErrorAction SilentlyContinue

$root = [IO.Path]::GetFullPath($InstallDir).TrimEnd('\') + '\'
$files = [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($Work)) | ConvertFrom-Json
foreach ($relative in $files) {
    $path = [IO.Path]::GetFullPath((Join-Path $root $relative))
    if (-not $path.StartsWith($root, [StringComparison]::OrdinalIgnoreCase)) { continue }
    $item = Get-Item -LiteralPath $path -Force -ErrorAction SilentlyContinue
    if ($null -eq $item -or $item.PSIsContainer -or ($item.Attributes -band [IO.FileAttributes]::ReparsePoint)) { continue }
    Remove-Item -LiteralPath $path -Force -ErrorAction SilentlyContinue
}
