using System.Collections.Generic;
using System.Windows;

namespace FendaRio.Module.Ceph.Models;

public sealed record CephAnalysisReport(string SkeletalClass, string VerticalPattern, CephMetric Sna, CephMetric Snb, CephMetric Anb, CephMetric Fma, CephMetric Impa, CephMetric Fmia, CephMetric SnMp, CephMetric U1NaAngle, CephMetric L1NbAngle, CephMetric Interincisal, CephMetric U1NaMm, CephMetric L1NbMm, string Summary)
{
    /// <summary>
    /// Builds a new list on each read, in constructor order, without the three text fields.
    /// </summary>
    public IReadOnlyList<CephMetric> AllMetrics =>
    [
        Sna, Snb, Anb, Fma, Impa, Fmia, SnMp, U1NaAngle, L1NbAngle, Interincisal, U1NaMm, L1NbMm
    ];
}

public sealed class PortableCephFile
{
    public int FormatVersion { get; set; } = 1;
    public string PatientFullName { get; set; } = string.Empty;
    public string PatientAge { get; set; } = string.Empty;
    public string PatientSex { get; set; } = "F";
    /// <summary>
    /// The "/" becomes the current culture's date separator; the default is local time at
    /// construction.
    /// </summary>
    public string ExamDate { get; set; } = System.DateTime.Now.ToString("dd/MM/yyyy");
    public double ScalePxPerMm { get; set; } = 3.5;
    public string ClinicalNotes { get; set; } = string.Empty;
    public string ImageBase64 { get; set; } = string.Empty;
    public List<CephLandmark> Landmarks { get; set; } = new();
}
