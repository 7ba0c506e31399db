/*
 * Immutable row summarizing one publisher: the vendor it maps to, where that mapping comes from,
 * sample software names and how many software entries it covers.
 */
namespace AssetCollector.ViewModels;

internal sealed class PublisherStatusRow
{
    public PublisherStatusRow(
        string publisher,
        string mappedVendor,
        string source,
        string sampleSoftwareNames,
        int softwareCount)
    {
        Publisher = publisher;
        MappedVendor = mappedVendor;
        Source = source;
        SampleSoftwareNames = sampleSoftwareNames;
        SoftwareCount = softwareCount;
    }

    public string Publisher { get; }

    public string MappedVendor { get; }

    public string Source { get; }

    public string SampleSoftwareNames { get; }

    public int SoftwareCount { get; }

    public bool IsAssigned => !string.IsNullOrEmpty(MappedVendor);

    public bool IsUserDefined => Source == "user";

    /// <summary>
    /// An empty or null MappedVendor counts as unassigned whatever the source is, while a
    /// whitespace-only vendor counts as assigned. Assigned rows show user-assigned text for source
    /// "user" and built-in text for any other source.
    /// </summary>
    public string StatusText
    {
        get
        {
            if (!IsAssigned)
            {
                return "未割り当て";
            }

            return Source == "user"
                ? "ユーザー割り当て"
                : "組み込み";
        }
    }
}
