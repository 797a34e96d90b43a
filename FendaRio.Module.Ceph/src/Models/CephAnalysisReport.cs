/*
 * Holds one cephalometric analysis: two class labels, twelve metrics and a summary.
 */
using System.Collections.Generic;

namespace FendaRio.Module.Ceph.Models;

public sealed record CephAnalysisReport(string SkeletalClass, string VerticalPattern, CephMetric Sna, CephMetric Snb, CephMetric Anb, CephMetric Fma, CephMetric Impa, CephMetric Fmia, CephMetric SnMp, CephMetric U1NaAngle, CephMetric L1NbAngle, CephMetric Interincisal, CephMetric U1NaMm, CephMetric L1NbMm, string Summary)
{
    /// <summary>
    /// Twelve metrics in constructor order, rebuilt on each read, without labels or summary.
    /// </summary>
    public IReadOnlyList<CephMetric> AllMetrics =>
    [
        Sna, Snb, Anb, Fma, Impa, Fmia, SnMp, U1NaAngle, L1NbAngle, Interincisal, U1NaMm, L1NbMm
    ];
}
