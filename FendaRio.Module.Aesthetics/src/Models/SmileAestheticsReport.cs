using System.Collections.Generic;

namespace FendaRio.Module.Aesthetics.Models;

public sealed record SmileAestheticsReport(SmileRatioMetric LateralToCentral, SmileRatioMetric CanineToLateral, string Summary)
{
    /// <summary>
    /// Builds a new list on each read, in constructor order, without the summary.
    /// </summary>
    public IReadOnlyList<SmileRatioMetric> AllMetrics => [LateralToCentral, CanineToLateral];
}
