/*
 * Carries the CPU, memory, disk, OS, manufacturer, model and device type of one machine as
 * read-only strings set once.
 */
namespace AssetCollector.Models;

internal sealed class CollectedHardware
{
    /// <summary>
    /// Arguments are stored exactly as given, with no null or format checks, so callers decide how
    /// an unknown value looks.
    /// </summary>
    public CollectedHardware(string cpu, string ram, string disk, string osVersion,
        string manufacturer, string modelNumber, string modelName,
        string deviceType)
    {
        Cpu = cpu;
        Ram = ram;
        Disk = disk;
        OsVersion = osVersion;
        Manufacturer = manufacturer;
        ModelNumber = modelNumber;
        ModelName = modelName;
        DeviceType = deviceType;
    }

    public string Cpu { get; }
    public string Ram { get; }
    public string Disk { get; }
    public string OsVersion { get; }
    public string Manufacturer { get; }
    public string ModelNumber { get; }
    public string ModelName { get; }
    public string DeviceType { get; }
}
