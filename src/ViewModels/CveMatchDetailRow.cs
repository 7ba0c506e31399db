namespace AssetCollector.ViewModels;

/// <summary>
/// One CVE listed for a matched CPE.
/// </summary>
internal sealed class CveMatchDetailRow
{
    public CveMatchDetailRow(string cveId, string severity, double score, string publishedUtc, string description)
    {
        CveId = cveId;
        Severity = severity;
        Score = score;
        PublishedUtc = publishedUtc;
        Description = description;
    }

    public string CveId { get; }

    public string Severity { get; }

    public double Score { get; }

    public string PublishedUtc { get; }

    public string Description { get; }

    /// <summary>
    /// The CVE's page on NVD.
    /// </summary>
    public string NvdUrl => "https://nvd.nist.gov/vuln/detail/" + CveId;
}
