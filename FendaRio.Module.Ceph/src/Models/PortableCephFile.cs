/*
 * Holds one cephalometric exam as plain settable properties: patient details, notes, the image as
 * Base64 text, a pixel-per-millimetre scale and landmarks, each starting from a default.
 */
using System.Collections.Generic;

namespace FendaRio.Module.Ceph.Models;

public sealed class PortableCephFile
{
    public int FormatVersion { get; set; } = 1;
    public string PatientFullName { get; set; } = string.Empty;
    public string PatientAge { get; set; } = string.Empty;
    public string PatientSex { get; set; } = "F";
    /// <summary>
    /// Set from the local clock when the object is created, stored as day/month/year text.
    /// </summary>
    public string ExamDate { get; set; } = System.DateTime.Now.ToString("dd/MM/yyyy");
    public double ScalePxPerMm { get; set; } = 3.5;
    public string ClinicalNotes { get; set; } = string.Empty;
    public string ImageBase64 { get; set; } = string.Empty;
    public List<CephLandmark> Landmarks { get; set; } = new();
}
