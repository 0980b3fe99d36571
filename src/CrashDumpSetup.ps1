# Turns on Windows Error Reporting local dumps for AMo.exe, or puts back the settings found before.
# Needs elevation; exits non-zero on failure.
param([Parameter(Mandatory = $true)][ValidateSet('Enable', 'Restore')][string] $Mode)

$ErrorActionPreference = 'Stop'
$parent = 'HKLM:\SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps'
$key = "$parent\AMo.exe"
$backup = Join-Path $env:ProgramData 'LordeLio\CrashDumpSetup-backup.json'
$names = 'DumpFolder', 'DumpType', 'DumpCount'

try {
    if ($Mode -eq 'Enable') {
        # Only the first Enable saves the prior state, so a repeated Enable never saves its own values.
        if (-not (Test-Path -LiteralPath $backup)) {
            $state = @{ ParentExisted = (Test-Path -LiteralPath $parent); KeyExisted = (Test-Path -LiteralPath $key); Values = @{} }
            if ($state.KeyExisted) {
                $item = Get-Item -LiteralPath $key
                foreach ($name in $names) {
                    if ($item.GetValueNames() -contains $name) {
                        $state.Values[$name] = @{
                            Kind = $item.GetValueKind($name).ToString()
                            Data = $item.GetValue($name, $null, 'DoNotExpandEnvironmentNames')
                        }
                    }
                }
            }
            New-Item -ItemType Directory -Force -Path (Split-Path -Parent $backup) | Out-Null
            $state | ConvertTo-Json -Depth 4 | Set-Content -LiteralPath $backup -Encoding UTF8
        }
        New-Item -Path $key -Force | Out-Null
        New-ItemProperty -LiteralPath $key -Name DumpFolder -PropertyType ExpandString -Value '%LOCALAPPDATA%\LordeLio\CrashDumps' -Force | Out-Null
        New-ItemProperty -LiteralPath $key -Name DumpType -PropertyType DWord -Value 1 -Force | Out-Null
        New-ItemProperty -LiteralPath $key -Name DumpCount -PropertyType DWord -Value 3 -Force | Out-Null
    }
    elseif (Test-Path -LiteralPath $backup) {
        $state = Get-Content -LiteralPath $backup -Raw | ConvertFrom-Json
        if (-not $state.KeyExisted) {
            if (Test-Path -LiteralPath $key) { Remove-Item -LiteralPath $key -Recurse -Force }
            # An existing LocalDumps key alone turns on dumps for every program, so one created here goes too.
            if (-not $state.ParentExisted -and (Test-Path -LiteralPath $parent) -and
                (Get-Item -LiteralPath $parent).SubKeyCount -eq 0 -and (Get-Item -LiteralPath $parent).ValueCount -eq 0) {
                Remove-Item -LiteralPath $parent -Force
            }
        }
        else {
            foreach ($name in $names) {
                $saved = $state.Values.$name
                if ($null -eq $saved) { Remove-ItemProperty -LiteralPath $key -Name $name -ErrorAction SilentlyContinue }
                else { New-ItemProperty -LiteralPath $key -Name $name -PropertyType $saved.Kind -Value $saved.Data -Force | Out-Null }
            }
        }
        Remove-Item -LiteralPath $backup -Force
    }
    exit 0
}
catch {
    Write-Error $_ -ErrorAction Continue
    exit 1
}
