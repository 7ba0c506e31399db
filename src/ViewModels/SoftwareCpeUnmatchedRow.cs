/*
 * Immutable row for a software entry that has no CPE match, holding diagnostic counts and the
 * best-scoring candidate. The Detected properties repeat the publisher, name and version as given,
 * and the Result properties come from the top candidate through ParseResultCpe. MatchStatus is
 * always NO_CPE_MATCH.
 */
namespace AssetCollector.ViewModels;

internal sealed class SoftwareCpeUnmatchedRow
{
    public SoftwareCpeUnmatchedRow(
        string softwareName,
        string softwareVersion,
        string publisher,
        string reasonCode,
        string reasonDetail,
        int candidateCount,
        int coreTokenCandidateCount,
        int versionMismatchCandidateCount,
        int wildcardVersionCandidateCount,
        string topCandidateCpe23Uri,
        string topCandidateVersion,
        int topCandidateScore)
    {
        SoftwareName = softwareName;
        SoftwareVersion = softwareVersion;
        Publisher = publisher;
        // The detected vendor is the publisher and the detected product is the software name,
        // copied without any normalization.
        DetectedVendor = publisher;
        DetectedProduct = softwareName;
        DetectedVersion = softwareVersion;
        ReasonCode = reasonCode;
        ReasonDetail = reasonDetail;
        CandidateCount = candidateCount;
        CoreTokenCandidateCount = coreTokenCandidateCount;
        VersionMismatchCandidateCount = versionMismatchCandidateCount;
        WildcardVersionCandidateCount = wildcardVersionCandidateCount;
        TopCandidateCpe23Uri = topCandidateCpe23Uri;
        TopCandidateVersion = topCandidateVersion;
        TopCandidateScore = topCandidateScore;

        var resultParts = ParseResultCpe(topCandidateCpe23Uri, topCandidateVersion);
        ResultVendor = resultParts.Vendor;
        ResultProduct = resultParts.Product;
        ResultVersion = resultParts.Version;
        MatchStatus = "NO_CPE_MATCH";
    }

    public string SoftwareName { get; }

    public string SoftwareVersion { get; }

    public string Publisher { get; }

    public string DetectedVendor { get; }

    public string DetectedProduct { get; }

    public string DetectedVersion { get; }

    public string ReasonCode { get; }

    public string ReasonDetail { get; }

    public int CandidateCount { get; }

    public int CoreTokenCandidateCount { get; }

    public int VersionMismatchCandidateCount { get; }

    public int WildcardVersionCandidateCount { get; }

    public string TopCandidateCpe23Uri { get; }

    public string TopCandidateVersion { get; }

    public int TopCandidateScore { get; }

    public string ResultVendor { get; }

    public string ResultProduct { get; }

    public string ResultVersion { get; }

    public string MatchStatus { get; }

    /// <summary>
    /// Vendor and product come from fields 3 and 4 of the CPE string, and an explicit
    /// topCandidateVersion takes priority over field 5. For example,
    /// "cpe:2.3:a:vendorx:productx:*:…" with version "2.1" gives (vendorx, productx, 2.1), and with
    /// a blank version gives "*". A blank or short URI yields empty vendor and product, and the
    /// version falls back to topCandidateVersion or to empty when that is null.
    /// </summary>
    private static (string Vendor, string Product, string Version) ParseResultCpe(string cpe23Uri, string topCandidateVersion)
    {
        if (string.IsNullOrWhiteSpace(cpe23Uri))
        {
            return (string.Empty, string.Empty, topCandidateVersion ?? string.Empty);
        }

        var parts = cpe23Uri.Split(':');
        if (parts.Length < 6)
        {
            return (string.Empty, string.Empty, topCandidateVersion ?? string.Empty);
        }

        var version = string.IsNullOrWhiteSpace(topCandidateVersion)
            ? parts[5]
            : topCandidateVersion;

        return (parts[3], parts[4], version);
    }
}
