/*
 * Immutable row pairing a publisher with a CPE vendor and the mapping's source; IsUserDefined is
 * true only for a source of exactly "user", compared case-sensitively.
 */
namespace AssetCollector.ViewModels;

internal sealed class PublisherMappingRow
{
    public PublisherMappingRow(string publisher, string cpeVendor, string source)
    {
        Publisher = publisher;
        CpeVendor = cpeVendor;
        Source = source;
    }

    public string Publisher { get; }

    public string CpeVendor { get; }

    public string Source { get; }

    public bool IsUserDefined => Source == "user";
}
