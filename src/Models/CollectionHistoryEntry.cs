/*
 * Describes one past collection run of a device: when it ran, which machine and tool version
 * produced it, how many items it gathered, and the run's identifier.
 */
namespace AssetCollector.Models;

internal sealed class CollectionHistoryEntry
{
    /// <summary>
    /// The timestamp stays a string exactly as passed in. Only IsLatest can change after
    /// construction.
    /// </summary>
    public CollectionHistoryEntry(string collectedAtUtc, string hostname, string serialNumber, string machineGuid, string toolVersion, int collectedItemCount, string collectionId)
    {
        CollectedAtUtc = collectedAtUtc;
        Hostname = hostname;
        SerialNumber = serialNumber;
        MachineGuid = machineGuid;
        ToolVersion = toolVersion;
        CollectedItemCount = collectedItemCount;
        CollectionId = collectionId;
    }

    public string CollectedAtUtc { get; }
    public string Hostname { get; }
    public string SerialNumber { get; }
    public string MachineGuid { get; }
    public string ToolVersion { get; }
    public int CollectedItemCount { get; }
    public string CollectionId { get; }

    /// <summary>
    /// Set by MainViewModel on the newest collection of the selected device.
    /// </summary>
    public bool IsLatest { get; set; }
}
