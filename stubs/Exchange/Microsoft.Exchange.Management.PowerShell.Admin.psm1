# Stand-in for the Exchange server's management cmdlets, loaded in place of the snap-in
# Microsoft.Exchange.Management.PowerShell.Admin. The databases are kept in the JSON file that
# $env:EXCHANGE_STANDIN_DATA names; Mount-Database and Dismount-Database write it back.

function Read-DatabaseFile
{
    @(Get-Content -Raw -LiteralPath $env:EXCHANGE_STANDIN_DATA | ConvertFrom-Json)
}

function Get-DatabaseOfType([string]$Type, [string]$Server, [bool]$Status)
{
    foreach ($db in Read-DatabaseFile)
    {
        if ($db.Type -eq $Type -and $db.Server -eq $Server)
        {
            # Without -Status the server does not report the live Mounted state.
            [pscustomobject]@{
                Name = $db.Name
                Server = $db.Server
                StorageGroupName = $db.StorageGroupName
                Mounted = $(if ($Status) { $db.Mounted } else { $null })
                EdbFilePath = $db.EdbFilePath
                AvailableNewMailboxSpace = $db.AvailableNewMailboxSpace
            }
        }
    }
}

function Get-MailboxDatabase
{
    param([switch]$Status, [string]$Server)
    Get-DatabaseOfType 'mailbox' $Server $Status.IsPresent
}

function Get-PublicFolderDatabase
{
    param([switch]$Status, [string]$Server)
    Get-DatabaseOfType 'folder' $Server $Status.IsPresent
}

function Set-DatabaseMounted([string]$Identity, [bool]$Mounted)
{
    # The identity is Server\StorageGroup\Name or the bare name.
    $parts = $Identity.Split('\')
    $all = Read-DatabaseFile
    $found = @($all | Where-Object {
        if ($parts.Count -eq 3) { $_.Server -eq $parts[0] -and $_.StorageGroupName -eq $parts[1] -and $_.Name -eq $parts[2] }
        else { $_.Name -eq $Identity }
    })
    if ($found.Count -eq 0)
    {
        Write-Error "Couldn't find the database '$Identity'."
        return
    }
    foreach ($db in $found) { $db.Mounted = $Mounted }
    ConvertTo-Json -InputObject $all -Depth 3 | Set-Content -LiteralPath $env:EXCHANGE_STANDIN_DATA
}

function Mount-Database
{
    [CmdletBinding(SupportsShouldProcess = $true)]
    param([Parameter(Mandatory = $true)][string]$Identity)
    if ($PSCmdlet.ShouldProcess($Identity, 'Mount-Database')) { Set-DatabaseMounted $Identity $true }
}

function Dismount-Database
{
    [CmdletBinding(SupportsShouldProcess = $true)]
    param([Parameter(Mandatory = $true)][string]$Identity)
    if ($PSCmdlet.ShouldProcess($Identity, 'Dismount-Database')) { Set-DatabaseMounted $Identity $false }
}

Export-ModuleMember -Function Get-MailboxDatabase, Get-PublicFolderDatabase, Mount-Database, Dismount-Database
