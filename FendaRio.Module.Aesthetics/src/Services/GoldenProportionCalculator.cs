using FendaRio.Module.Aesthetics.Models;

namespace FendaRio.Module.Aesthetics.Services;

/// <summary>
/// Proportion dorée du sourire à partir des largeurs apparentes (vue de face, en mm) de
/// l'incisive centrale, de l'incisive latérale et de la canine.
/// Chaque dent doit paraître 0.618 fois aussi large que sa voisine mésiale.
/// </summary>
public static class GoldenProportionCalculator
{
    /// <summary>Target ratio of each tooth to its mesial neighbour, seen from the front.</summary>
    public const double GoldenRatio = 0.618;

    /// <summary>Relative tolerance: a ratio within 10 % of 0.618 (0.5562 to 0.6798) is conform.</summary>
    public const double Tolerance = 0.10;

    public static SmileAestheticsReport Compute(double? centralMm, double? lateralMm, double? canineMm)
    {
        // Zero, negative or non-finite widths count as not entered.
        double? central = Width(centralMm);
        double? lateral = Width(lateralMm);
        double? canine = Width(canineMm);

        var mLateral = Eval("Latérale / Centrale", "Incisive latérale / incisive centrale", lateral / central);
        var mCanine = Eval("Canine / Latérale", "Canine / incisive latérale", canine / lateral);

        // The summary waits for both ratios, so a single missing width keeps it pending while the
        // other ratio is already shown in the table.
        string summary = mLateral.Value is null || mCanine.Value is null
            ? "Saisissez les largeurs apparentes (mm) de l'incisive centrale, de l'incisive latérale et de la canine pour générer la synthèse."
            : $"Proportion dorée : latérale/centrale = {mLateral.Value:0.00} ({mLateral.Status}) • canine/latérale = {mCanine.Value:0.00} ({mCanine.Status})";

        return new SmileAestheticsReport(mLateral, mCanine, summary);
    }

    // ---------------------------- Helpers ----------------------------

    private static double? Width(double? mm) => mm is double v && double.IsFinite(v) && v > 0 ? v : null;

    private static SmileRatioMetric Eval(string code, string label, double? val)
    {
        // Built from double.ToString, so the norm text follows the current culture's decimal
        // separator, like the value.
        string norm = $"{GoldenRatio:0.000} ± {Tolerance * 100:0} %";
        if (val is null)
            return new SmileRatioMetric(code, label, null, norm, "En attente", "pending");

        // Grading uses the unrounded value, so a ratio shown as 0.68 (from 0.6802) can still read
        // "Trop large". The small epsilon keeps a ratio exactly on the bound conform despite
        // floating-point error.
        double rounded = Math.Round(val.Value, 2);
        double diff = val.Value - GoldenRatio;
        if (Math.Abs(diff) <= GoldenRatio * Tolerance + 1e-9)
            return new SmileRatioMetric(code, label, rounded, norm, "Conforme", "normal");

        string status = diff > 0 ? "Trop large" : "Trop étroite";
        return new SmileRatioMetric(code, label, rounded, norm, status, "deviant");
    }
}
