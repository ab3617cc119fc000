# Run once to define its functions; SolraLix then calls them for each URL of CPSharePointUrls.
Add-PSSnapin Microsoft.SharePoint.PowerShell -ErrorAction SilentlyContinue

# The site's feature type: Enterprise when the site collection has the PremiumSite feature
# (SharePoint Server Enterprise site collection features) activated, else Standard.
function GetFeatureInfo
{
    param([string]$url)
    if (Get-SPFeature -Site $url | Where-Object { $_.DisplayName -eq "PremiumSite" }) { "Enterprise" } else { "Standard" }
}

# The users of the site's root web, each with exactly LoginName and Sid.
function Get-SharePointUsers
{
    param([string]$url)
    Get-SPUser -Web $url -Limit All | Select-Object -Property LoginName, Sid
}
