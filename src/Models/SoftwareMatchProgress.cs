/*
 * Reports software-matching progress as processed and total counts, a percent and a status
 * message, all fixed at construction.
 */
namespace AssetCollector.Models;

internal sealed class SoftwareMatchProgress
{
    public SoftwareMatchProgress(int processed, int total, int percent, string message)
    {
        Processed = processed;
        Total = total;
        Percent = percent;
        Message = message;
    }

    public int Processed { get; }
    public int Total { get; }
    public int Percent { get; }
    public string Message { get; }
}
