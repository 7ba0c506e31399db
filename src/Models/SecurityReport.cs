/*
 * Wraps the list of security metrics produced by one collection, in list order.
 */
using System.Collections.Generic;

namespace AssetCollector.Models;

internal sealed class SecurityReport
{
    public SecurityReport(IReadOnlyList<SecurityMetric> metrics)
    {
        Metrics = metrics;
    }

    public IReadOnlyList<SecurityMetric> Metrics { get; }
}
