/*
 * Records one installed update as its hotfix identifier and install date, both kept as strings.
 */
namespace AssetCollector.Models;

internal sealed class CollectedWindowsUpdate
{
    public CollectedWindowsUpdate(string hotFixId, string installedOn)
    {
        HotFixId = hotFixId;
        InstalledOn = installedOn;
    }

    public string HotFixId { get; }
    public string InstalledOn { get; }
}
