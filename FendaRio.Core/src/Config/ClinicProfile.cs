using System.Text.Json.Serialization;

namespace FendaRio.Core.Config;

/// <summary>
/// Profil du praticien et du cabinet, imprimé en en-tête et dans la zone cachet de chaque document.
/// </summary>
public sealed class ClinicProfile
{
    public string PractitionerTitle { get; set; } = "Dr.";
    public string PractitionerName { get; set; } = "";
    public string Specialty { get; set; } = "Chirurgien-Dentiste";
    public string Inpe { get; set; } = "";
    public string ClinicName { get; set; } = "";
    public string Address { get; set; } = "";
    public string City { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Ice { get; set; } = "";

    public bool ReserveCachetBox { get; set; } = true;
    /// <summary>
    /// Defaults sit inside the 50–95 mm and 22–48 mm ranges that PdfPrintEngine clamps to.
    /// </summary>
    public double CachetWidthMm { get; set; } = 70;
    public double CachetHeightMm { get; set; } = 35;

    /// <summary>Documents printed or saved since installation; drives the upgrade hint.</summary>
    public int PrintCount { get; set; }

    /// <summary>One calibration per printer key, e.g. "DEFAULT".</summary>
    public Dictionary<string, PrinterCalibration> Calibrations { get; set; } = new();

    /// <summary>
    /// The profile counts as configured once a practitioner name is set.
    /// </summary>
    [JsonIgnore]
    public bool IsConfigured => !string.IsNullOrWhiteSpace(PractitionerName);

    /// <summary>Title and name, e.g. "Dr. Amrani"; trimmed when one of them is empty.</summary>
    [JsonIgnore]
    public string DisplayPractitioner => $"{PractitionerTitle} {PractitionerName}".Trim();

    /// <summary>
    /// An unknown key gives zero offsets; the stored instance is returned for a known one.
    /// </summary>
    public PrinterCalibration GetCalibration(string key) =>
        Calibrations.TryGetValue(key, out var cal) ? cal : new PrinterCalibration();

    public void SetCalibration(string key, PrinterCalibration calibration) =>
        Calibrations[key] = calibration;
}
