namespace FendaRio.Module.Aesthetics.Models;

/// <summary>Un rapport de largeurs dentaires (vue de face) avec son interprétation.</summary>
public sealed record SmileRatioMetric(
    string Code,
    string Label,
    double? Value,
    string Norm,          // ex: "0.618 ± 10 %"
    string Status,        // ex: "Trop étroite"
    string Severity)      // "pending" | "normal" | "deviant"
{
    /// <summary>
    /// Value is already rounded to two decimals by Eval; a ratio has no unit.
    /// </summary>
    public string ValueDisplay => Value is null ? "—" : $"{Value.Value:0.00}";
}
