namespace AssetCollector.ViewModels;

/// <summary>
/// One collection in the history list; IsLatest marks the newest collection of its device.
/// </summary>
internal sealed class HistoryRow
{
    public HistoryRow(string collectedAtUtc, string hostname, string serialNumber, string machineGuid, string toolVersion, int collectedItemCount, string collectionId)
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

    public bool IsLatest { get; set; }
}
