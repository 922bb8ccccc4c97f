# Stand-in for Windows' NetAdapter module: Get-NetAdapter lists this machine's network interfaces
# from /sys/class/net (or $env:NET_CLASS_DIR), loopback left out. It throws when it cannot read them.
function Get-NetAdapter {
    [CmdletBinding()]
    param([switch]$Physical)

    $root = if ($env:NET_CLASS_DIR) { $env:NET_CLASS_DIR } else { '/sys/class/net' }
    foreach ($link in Get-ChildItem -LiteralPath $root -ErrorAction Stop) {
        $type = (Get-Content -LiteralPath (Join-Path $link.FullName 'type') -ErrorAction Stop).Trim()
        if ($type -eq '772') { continue }
        $media = if (Test-Path (Join-Path $link.FullName 'wireless')) { '802.11' } elseif ($type -eq '1') { '802.3' } else { '' }
        [pscustomobject]@{ Name = $link.Name; InterfaceDescription = $link.Name; MediaType = $media; PhysicalMediaType = $media }
    }
}
