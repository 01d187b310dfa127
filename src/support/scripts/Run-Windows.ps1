# Inspects, prepares or plays a PS2 DVD image for the launcher.
param(
    [Parameter(Mandatory)][string]$Disc,
    [Parameter(Mandatory)][ValidateSet('Play', 'Prepare', 'Inspect')][string]$Mode,
    [Parameter(Mandatory)][string]$DataDirectory,
    [Parameter(Mandatory)][string]$SetupDirectory,
    [Parameter(Mandatory)][string]$BackendArchive,
    [switch]$Widescreen, [switch]$NoSave, [switch]$Headless, [switch]$Fullscreen,
    [string]$FrameLimit, [string]$RenderScale, [string]$WindowSize
)
$ErrorActionPreference = 'Stop'
trap { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }

$stream = [IO.File]::OpenRead($Disc)
function Read-Bytes([long]$Sector, [long]$Count) {
    $bytes = [byte[]]::new($Count)
    $stream.Position = $Sector * 2048
    $stream.ReadExactly($bytes, 0, $Count)
    , $bytes
}
# Follows the ISO 9660 directory records from a directory's extent; returns the sector and size
# of the entry at Path, or nothing.
function Find-Entry([long]$Sector, [long]$Size, [string[]]$Path) {
    $records = Read-Bytes $Sector $Size
    for ($i = 0; $i -lt $Size) {
        if ($records[$i] -eq 0) { $i += 2048 - $i % 2048; continue }
        $name = [Text.Encoding]::ASCII.GetString($records, $i + 33, $records[$i + 32]) -replace '\.?;\d+$'
        if ($name -eq $Path[0]) {
            $entry = [BitConverter]::ToUInt32($records, $i + 2), [BitConverter]::ToUInt32($records, $i + 10)
            if ($Path.Count -eq 1) { return $entry }
            return Find-Entry $entry[0] $entry[1] $Path[1..($Path.Count - 1)]
        }
        $i += $records[$i]
    }
}

$volume = Read-Bytes 16 2048
if ([Text.Encoding]::ASCII.GetString($volume, 1, 5) -ne 'CD001') { throw "$Disc is not an ISO 9660 image." }
$root = [BitConverter]::ToUInt32($volume, 158), [BitConverter]::ToUInt32($volume, 166)
$config = Find-Entry $root[0] $root[1] 'SYSTEM.CNF'
if ($config) { $config = [Text.Encoding]::ASCII.GetString((Read-Bytes $config[0] $config[1])) }
if ("$config" -notmatch '(?m)^\s*BOOT2\s*=\s*cdrom0:\\+([^;\r\n]+)') { throw "$Disc is not a PS2 disc: it has no SYSTEM.CNF with a BOOT2 line." }
$path = $Matches[1].Trim() -split '\\'
$boot = Find-Entry $root[0] $root[1] $path
if (-not $boot) { throw "$Disc has no boot file $($Matches[1])." }
Write-Output "Volume: $([Text.Encoding]::ASCII.GetString($volume, 40, 32).Trim())"
Write-Output "Boot file: $($path -join '\')"
if ($Mode -eq 'Inspect') { exit 0 }

# Python under the name the launcher's --direct looks for, linked to the interpreter itself.
$python = Join-Path $SetupDirectory portable/python/python.exe
New-Item -ItemType Directory -Force (Split-Path $python) | Out-Null
$interpreter = python3 -c 'import os, sys; print(os.path.realpath(sys.executable))'
New-Item -ItemType SymbolicLink -Force -Path $python -Target $interpreter | Out-Null
$backend = Join-Path $SetupDirectory backend
[IO.Compression.ZipFile]::ExtractToDirectory($BackendArchive, $backend, $true)
$bootFile = Join-Path $SetupDirectory $path[-1]
[IO.File]::WriteAllBytes($bootFile, (Read-Bytes $boot[0] $boot[1]))
& $python -B -I (Join-Path $backend build.py) $bootFile $SetupDirectory
if ($LASTEXITCODE) { throw "The backend could not build $($path[-1])." }
Write-Output "Prepared $SetupDirectory"
if ($Mode -eq 'Prepare') { exit 0 }

$options = foreach ($name in 'Widescreen', 'NoSave', 'Headless', 'Fullscreen', 'FrameLimit', 'RenderScale', 'WindowSize') {
    if ($PSBoundParameters.ContainsKey($name)) {
        "-$name"
        if ($PSBoundParameters[$name] -isnot [switch]) { $PSBoundParameters[$name] }
    }
}
& $python -B -I (Join-Path $PSScriptRoot Run-PreparedWindows.py) -Disc $Disc -DataDirectory $DataDirectory -SetupDirectory $SetupDirectory @options
exit $LASTEXITCODE
