# Stand-in for the Exchange server's remote PowerShell endpoint, reached through Invoke-Command
# -ConnectionURI. This function is found before the cmdlet of the same name. It runs the script
# block's text as the server would, with the Exchange stand-in module loaded, and passes on its
# output and its errors. Any credential is accepted: a plain stand-in for Kerberos sign-in.

function Invoke-Command
{
    [CmdletBinding()]
    param(
        [Parameter(Mandatory = $true)][scriptblock]$ScriptBlock,
        [uri]$ConnectionURI,
        [string]$Authentication,
        [string]$ConfigurationName,
        [pscredential]$Credential
    )
    Import-Module (Join-Path $PSScriptRoot 'Microsoft.Exchange.Management.PowerShell.Admin.psm1')
    # Only the text travels to the server, so the block is made anew there.
    & ([scriptblock]::Create($ScriptBlock.ToString()))
}
