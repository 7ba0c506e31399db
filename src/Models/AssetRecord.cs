/*
 * Holds one inventory row: a category, name and value fixed at construction, plus version,
 * publisher and CPE fields that can be filled in afterwards.
 */
namespace AssetCollector.Models;

internal sealed class AssetRecord
{
    public AssetRecord(string category, string name, string value)
    {
        Category = category;
        Name = name;
        Value = value;
    }

    public string Category { get; }
    public string Name { get; }
    public string Value { get; }
    public string Version { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
    public string Cpe23Uri { get; set; } = string.Empty;
    public string CpeVendor { get; set; } = string.Empty;
    public string CpeProduct { get; set; } = string.Empty;
    /// <summary>
    /// Recomputed on every read, so it follows Cpe23Uri. Rows outside the software category give an
    /// empty string. A software row shows the unconfirmed marker until Cpe23Uri holds
    /// non-whitespace text.
    /// </summary>
    public string CpeMatchStatus
    {
        get
        {
            if (Category != "ソフトウェア")
            {
                return string.Empty;
            }
            return string.IsNullOrWhiteSpace(Cpe23Uri) ? "未確定" : "確定";
        }
    }
}
