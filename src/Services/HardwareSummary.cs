/*
 * Immutable record holding four hardware description strings; Empty gives an instance whose fields
 * are all empty strings.
 */
namespace AssetCollector.Services;

internal sealed record HardwareSummary(
    string Manufacturer,
    string ModelNumber,
    string ModelName,
    string DeviceType)
{
    public static HardwareSummary Empty { get; } = new(string.Empty, string.Empty, string.Empty, string.Empty);
}
