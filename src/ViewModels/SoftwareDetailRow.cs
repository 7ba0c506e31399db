/*
 * Immutable pair of a software name and its version string, with no validation.
 */
namespace AssetCollector.ViewModels;

internal sealed class SoftwareDetailRow
{
    public SoftwareDetailRow(string softwareName, string version)
    {
        SoftwareName = softwareName;
        Version = version;
    }

    public string SoftwareName { get; }

    public string Version { get; }
}
