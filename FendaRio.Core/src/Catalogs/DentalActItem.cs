namespace FendaRio.Core.Catalogs;

/// <summary>One act of the price list: code, French label, category, fee letter, coefficient, price.</summary>
public sealed record DentalActItem(
    string Code,
    string Label,
    string Category,
    string KeyLetter,
    int Coefficient,
    decimal DefaultTariffMad)
{
    /// <summary>Shown in the act combo, e.g. "SC-07 — Traitement d'une carie 1 face".</summary>
    public string SearchDisplay => $"{Code} — {Label}";
}
