/*
 * Reports one step of an NVD sync with its phase, counts, percent and extra text.
 */
namespace AssetCollector.Models;

internal sealed class NvdSyncProgress
{
    public NvdSyncProgress(string phase, int processed, int total, int percent, string extra = "")
    {
        Phase = phase;
        Processed = processed;
        Total = total;
        Percent = percent;
        // A null extra becomes an empty string, so Extra is never null.
        Extra = extra ?? string.Empty;
    }

    public string Phase { get; }
    public int Processed { get; }
    public int Total { get; }
    public int Percent { get; }
    public string Extra { get; }
}
