namespace AssetCollector.ViewModels;

/// <summary>
/// Builds the key that identifies a device by hostname, serial number and machine GUID. Callers
/// compare keys without regard to case.
/// </summary>
internal static class DeviceKeyHelper
{
    public static string Build(string hostname, string serialNumber, string machineGuid) =>
        string.Join("|", hostname, KeyPart(serialNumber), KeyPart(machineGuid));

    /// <summary>
    /// A missing identifier reads back as "N/A" from the device list but as an empty string from
    /// the collection history; both stand for the same device.
    /// </summary>
    private static string KeyPart(string value) => string.IsNullOrWhiteSpace(value) ? "N/A" : value;
}
