namespace AssetCollector.ViewModels;

/// <summary>
/// One CPE dictionary entry offered as a manual mapping candidate.
/// </summary>
internal sealed class CpeDictionaryCandidateRow
{
    public CpeDictionaryCandidateRow(string vendor, string product, string version, string cpe23Uri)
    {
        Vendor = vendor;
        Product = product;
        Version = version;
        Cpe23Uri = cpe23Uri;
    }

    public string Vendor { get; }

    public string Product { get; }

    public string Version { get; }

    public string Cpe23Uri { get; }
}
