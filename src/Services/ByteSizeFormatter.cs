/*
 * Formats a byte count with the largest binary unit it reaches, to one decimal place. For example,
 * 1536 / 1024 = 1.5 gives 1.5 KB, and anything below 1024, negatives included, prints as whole
 * bytes.
 */
namespace AssetCollector.Services;

internal static class ByteSizeFormatter
{
    private const double Kb = 1024d;
    private const double Mb = Kb * Kb;
    private const double Gb = Mb * Kb;

    internal static string Format(double bytes)
    {
        if (bytes >= Gb)
        {
            return $"{bytes / Gb:0.0} GB";
        }

        if (bytes >= Mb)
        {
            return $"{bytes / Mb:0.0} MB";
        }

        if (bytes >= Kb)
        {
            return $"{bytes / Kb:0.0} KB";
        }

        return $"{bytes:0} B";
    }
}
