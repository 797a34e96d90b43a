namespace FendaRio.Module.Ceph.Models;

/// <summary>Une mesure céphalométrique 1D avec son interprétation.</summary>
public sealed record CephMetric(
    string Code,
    string Label,
    double? Value,
    string Unit,
    string Norm,          // ex: "82° ± 2°"
    string Status,        // ex: "Prognathie maxillaire"
    string Severity)      // "pending" | "normal" | "mild" | "severe"
{
    /// <summary>
    /// Value is already rounded to one decimal by Eval; Unit carries its own leading space for mm
    /// ("4.0 mm" vs "82.0°").
    /// </summary>
    public string ValueDisplay => Value is null ? "—" : $"{Value.Value:0.0}{Unit}";
}
