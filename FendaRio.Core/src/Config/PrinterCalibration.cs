namespace FendaRio.Core.Config;

/// <summary>
/// Printer offsets in millimetres, added to every printed position; positive moves right and down.
/// </summary>
public sealed class PrinterCalibration
{
    public double OffsetXMm { get; set; }
    public double OffsetYMm { get; set; }
}
