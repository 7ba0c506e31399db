/*
 * Immutable row for a software entry that matched a CPE. It holds the CVE count and a comparison
 * of the installed version with the CPE version. The constructor reads the CPE version from field
 * 5 of the CPE 2.3 string, classifies how well the two versions agree, and sets MatchStatus by
 * whether any CVE was counted.
 */
using AssetCollector.Services;

namespace AssetCollector.ViewModels;

internal sealed class SoftwareCveMatchRow
{
    public SoftwareCveMatchRow(
        string softwareName,
        string softwareVersion,
        string publisher,
        string cpe23Uri,
        int cveCount)
    {
        SoftwareName = softwareName;
        SoftwareVersion = softwareVersion;
        Publisher = publisher;
        Cpe23Uri = cpe23Uri;
        // Vendor, Product and Version repeat the installed publisher, name and version, not the
        // CPE fields; the CPE side is exposed only through CpeVersion.
        Vendor = publisher;
        Product = softwareName;
        Version = softwareVersion;

        var cpeParts = ParseCpeParts(cpe23Uri);
        CpeVersion = cpeParts.Version;
        VersionMatch = DetermineVersionMatch(softwareVersion, CpeVersion);

        CveCount = cveCount;
        MatchStatus = cveCount > 0
            ? "CPE_MATCHED_WITH_CVE"
            : "CPE_MATCHED_NO_CVE";
    }

    public string SoftwareName { get; }

    public string SoftwareVersion { get; }

    public string Publisher { get; }

    public string Cpe23Uri { get; }

    public string Vendor { get; }

    public string Product { get; }

    public string Version { get; }

    public string CpeVersion { get; }

    public string VersionMatch { get; }

    public string MatchStatus { get; }

    public int CveCount { get; }

    /// <summary>
    /// Returns empty strings for a blank string or one with fewer than six colon-separated fields,
    /// so CpeVersion is never null.
    /// </summary>
    private static (string Vendor, string Product, string Version) ParseCpeParts(string cpe23Uri)
    {
        if (string.IsNullOrWhiteSpace(cpe23Uri))
        {
            return (string.Empty, string.Empty, string.Empty);
        }

        var parts = cpe23Uri.Split(':');
        if (parts.Length < 6)
        {
            return (string.Empty, string.Empty, string.Empty);
        }

        return (parts[3], parts[4], parts[5]);
    }

    /// <summary>
    /// A blank, "*" or "-" CPE version gives Unspecified. Trimmed, case-insensitive equality gives
    /// Exact, so " 1.2.3" matches "1.2.3". Otherwise VersionRangeMatcher.IsLikelySameVersion
    /// decides between Prefix and Different.
    /// </summary>
    private static string DetermineVersionMatch(string softwareVersion, string cpeVersion)
    {
        if (string.IsNullOrWhiteSpace(cpeVersion) || cpeVersion == "*" || cpeVersion == "-")
        {
            return "Unspecified";
        }

        var normalizedSoftware = (softwareVersion ?? string.Empty).Trim();
        var normalizedCpe = cpeVersion.Trim();

        if (normalizedSoftware.Equals(normalizedCpe, StringComparison.OrdinalIgnoreCase))
        {
            return "Exact";
        }

        return VersionRangeMatcher.IsLikelySameVersion(normalizedSoftware, normalizedCpe)
            ? "Prefix"
            : "Different";
    }
}
