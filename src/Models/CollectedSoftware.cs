/*
 * Describes one installed program by name, version and publisher, all fixed by the constructor.
 */
namespace AssetCollector.Models;

internal sealed class CollectedSoftware
{
    public CollectedSoftware(string name, string version, string publisher)
    {
        Name = name;
        Version = version;
        Publisher = publisher;
    }

    public string Name { get; }
    public string Version { get; }
    public string Publisher { get; }
}
