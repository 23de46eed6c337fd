# Swaps the launcher's exe for a verified staged build once the launcher has exited.
# Started by AutoUpdater.LaunchReplacement; runs on Windows PowerShell 5.1 and PowerShell 7.
param(
    [Parameter(Mandatory = $true)][int]$ParentId,
    [Parameter(Mandatory = $true)][string]$TargetBase64,
    [Parameter(Mandatory = $true)][string]$StageBase64,
    [Parameter(Mandatory = $true)][string]$ExpectedHash
)
$ErrorActionPreference = 'Stop'
# Paths arrive as Base64 UTF-8 so quotes and spaces survive the command line.
$target = [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($TargetBase64))
$stage = [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($StageBase64))

try {
    # The exe stays locked until the launcher that started this script is gone.
    $parent = Get-Process -Id $ParentId -ErrorAction SilentlyContinue
    if ($parent) { $parent.WaitForExit() }

    $actual = (Get-FileHash -LiteralPath $stage -Algorithm SHA256).Hash
    if ($actual -ne $ExpectedHash.Replace('-', '').Trim()) {
        exit 2
    }

    # Antivirus scans or a slow exit can hold the target for a while.
    for ($attempt = 1; ; $attempt++) {
        try {
            Copy-Item -LiteralPath $stage -Destination $target -Force
            break
        }
        catch {
            if ($attempt -ge 30) { throw }
            Start-Sleep -Seconds 1
        }
    }
}
finally {
    Remove-Item -LiteralPath $stage -Force -ErrorAction SilentlyContinue
}
