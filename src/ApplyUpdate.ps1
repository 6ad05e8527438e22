# Installs a prepared desktop update: started by DesktopUpdater.LaunchInstaller, it waits for the
# program to exit, copies the prepared files over the install folder (a single-file release copies
# only its executable), starts the program again and removes the prepared updates.
param(
    [Parameter(Mandatory = $true)][int]$AppPid,
    [Parameter(Mandatory = $true)][string]$InstallDir,
    [Parameter(Mandatory = $true)][string]$SourceDir,
    [Parameter(Mandatory = $true)][string]$DataDir,
    [switch]$SingleFile,
    [string]$ExecutableName = 'FNReplayStats.exe'
)
$ErrorActionPreference = 'Stop'

Wait-Process -Id $AppPid -ErrorAction SilentlyContinue

if ($SingleFile) {
    $target = Join-Path $InstallDir $ExecutableName
    Copy-Item -LiteralPath (Join-Path $SourceDir 'FNReplayStats.exe') -Destination $target -Force
} else {
    $target = Join-Path $InstallDir 'FNReplayStats.exe'
    Copy-Item -Path (Join-Path $SourceDir '*') -Destination $InstallDir -Recurse -Force
}

Start-Process -FilePath $target -WorkingDirectory $InstallDir
Remove-Item -LiteralPath (Join-Path $DataDir 'Updates') -Recurse -Force -ErrorAction SilentlyContinue
