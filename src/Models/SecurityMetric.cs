/*
 * Pairs a security check's name with its result as display text.
 */
namespace AssetCollector.Models;

internal sealed class SecurityMetric
{
    public SecurityMetric(string name, string value)
    {
        Name = name;
        Value = value;
    }

    public string Name { get; }
    public string Value { get; }
}
