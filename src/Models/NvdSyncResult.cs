/*
 * Holds the totals from a finished NVD sync: the CPE count, CVE count and CVE match count.
 */
namespace AssetCollector.Models;

internal sealed class NvdSyncResult
{
    public NvdSyncResult(int cpeCount, int cveCount, int cveMatchCount)
    {
        CpeCount = cpeCount;
        CveCount = cveCount;
        CveMatchCount = cveMatchCount;
    }

    public int CpeCount { get; }
    public int CveCount { get; }
    public int CveMatchCount { get; }
}
