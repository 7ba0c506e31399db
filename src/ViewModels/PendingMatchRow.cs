/*
 * Immutable row for a suggested CPE match of one software entry, with the suggestion's score and
 * the vendor, product and version taken from the suggested CPE 2.3 string.
 */
namespace AssetCollector.ViewModels;

internal sealed class PendingMatchRow
{
    public PendingMatchRow(
        string softwareName,
        string softwareVersion,
        string publisher,
        string suggestedCpe23Uri,
        int score)
    {
        SoftwareName = softwareName;
        SoftwareVersion = softwareVersion;
        Publisher = publisher;
        SuggestedCpe23Uri = suggestedCpe23Uri;

        // For example, "cpe:2.3:a:vendorx:productx:1.0:*:…" splits into fields 3, 4 and 5 as
        // vendorx, productx and 1.0. A string with fewer than six fields leaves all three empty.
        // suggestedCpe23Uri must not be null, because Split is called on it without a check.
        var parts = suggestedCpe23Uri.Split(':');
        if (parts.Length >= 6)
        {
            SuggestedVendor = parts[3];
            SuggestedProduct = parts[4];
            SuggestedVersion = parts[5];
        }
        else
        {
            SuggestedVendor = string.Empty;
            SuggestedProduct = string.Empty;
            SuggestedVersion = string.Empty;
        }

        Score = score;
    }

    public string SoftwareName { get; }

    public string SoftwareVersion { get; }

    public string Publisher { get; }

    public string SuggestedCpe23Uri { get; }

    public string SuggestedVendor { get; }

    public string SuggestedProduct { get; }

    public string SuggestedVersion { get; }

    public int Score { get; }
}
