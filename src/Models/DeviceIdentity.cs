/*
 * Bundles the values that identify a machine (hostname, serial number and machine GUID) as
 * immutable strings.
 */
namespace AssetCollector.Models;

internal sealed class DeviceIdentity
{
    public DeviceIdentity(string hostname, string serialNumber, string machineGuid)
    {
        Hostname = hostname;
        SerialNumber = serialNumber;
        MachineGuid = machineGuid;
    }

    public string Hostname { get; }
    public string SerialNumber { get; }
    public string MachineGuid { get; }
}
