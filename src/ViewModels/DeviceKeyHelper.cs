namespace AssetCollector.ViewModels;

/// <summary>
/// Builds the key that identifies a device by hostname, serial number and machine GUID. Callers
/// compare keys without regard to case.
/// </summary>
internal static class DeviceKeyHelper
{
    public static string Build(string hostname, string serialNumber, string machineGuid) =>
        string.Join("|", hostname, serialNumber, machineGuid);
}
