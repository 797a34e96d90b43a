using System;
using System.Collections.Generic;
using System.Linq;

namespace FendaRio.Module.Forms.Models;

public enum ClaimPrintMode
{
    BlankA4Template,
    PrePrintedOverlay
}

/// <summary>
/// Represents a single dental act line item:
/// Date | Dent/Arcade | Acte | K | C | Libellé | Qté | Prix.
/// </summary>
public sealed class ClaimActLine
{
    public string DateSoin { get; set; } = DateTime.Now.ToString("dd/MM/yyyy");
    public string ToothFdi { get; set; } = "";        // e.g. "16" or "11-21"
    public string ActCode { get; set; } = "";
    public string KeyLetter { get; set; } = "SC";   // e.g. "SC"
    public int Coefficient { get; set; } = 1;
    public string Description { get; set; } = "";   // e.g. "Extraction dent temporaire"
    public int Quantity { get; set; } = 1;
    public decimal UnitTariffMad { get; set; }

    /// <summary>
    /// SC with coefficient 30 displays as "SC30"; the coefficient does not enter the line total.
    /// </summary>
    public string KeyDisplay => $"{KeyLetter}{Coefficient}";
    /// <summary>
    /// Quantity zero or negative is billed as one, so a line never totals below its unit tariff;
    /// 150 × 0 gives 150.
    /// </summary>
    public decimal LineTotalMad => Math.Round(UnitTariffMad * Math.Max(1, Quantity), 2);
}

/// <summary>
/// Full payload for a dental care sheet / prior authorization request:
/// insured party identity, beneficiary identity (which may differ from the insured), nature of care, and acts.
/// </summary>
public sealed class DentalClaimForm
{
    // --- Care Context & Administrative Identification ---
    public OrganismType Organism { get; set; }
    public ClaimPrintMode PrintMode { get; set; }
    /// <summary>
    /// Minute-level timestamp, so two dossiers created within the same minute share a reference.
    /// </summary>
    public string ReferenceDossier { get; set; } = $"FDS-{DateTime.Now:yyyyMMdd-HHmm}";
    public string NatureSoin { get; set; } = "Soins dentaires";

    // --- Assuré Principal (The Insured Policyholder) ---
    public string AssureLastName { get; set; } = "";
    public string AssureFirstName { get; set; } = "";
    public string AssureCin { get; set; } = "";        // National Identity Code (CIN)
    public string AssureMatricule { get; set; } = "";
    public string AssureEmployerOrPolice { get; set; } = "";

    // --- Bénéficiaire du Soin ---
    public bool BeneficiaryIsInsured { get; set; } = true;
    public string BeneficiaryLastName { get; set; } = "";
    public string BeneficiaryFirstName { get; set; } = "";
    public string BeneficiaryBirthDate { get; set; } = "";
    public string BeneficiaryRelation { get; set; } = "Assuré lui-même";

    // --- Medical Actions & Tariffs ---
    public List<ClaimActLine> Acts { get; set; } = new();
    public string ClinicalJustification { get; set; } = "";
    public string Remarks { get; set; } = "";

    // --- Computed Properties ---
    public string EffectiveBeneficiaryFullName => BeneficiaryIsInsured
        ? $"{AssureLastName} {AssureFirstName}".Trim()
        : $"{BeneficiaryLastName} {BeneficiaryFirstName}".Trim();

    /// <summary>
    /// An empty act list totals zero, which the formatter prints as "Zéro dirham".
    /// </summary>
    public decimal TotalMad => Acts.Sum(a => a.LineTotalMad);

    /// <summary>
    /// Rounded after applying the rate: a total of 333.33 at 0.70 gives 233.33.
    /// </summary>
    public decimal IndicativeReimbursementMad =>
        Math.Round(TotalMad * OrganismCatalog.All[Organism].IndicativeRate, 2);

    /// <summary>
    /// Called between patients; organism, print mode and nature of care are kept so the next form
    /// reuses them.
    /// </summary>
    public void ResetPatientSession()
    {
        // Clears out the active care session but keeps organism, print mode and nature of care
        ReferenceDossier = $"FDS-{DateTime.Now:yyyyMMdd-HHmm}";
        AssureLastName = ""; AssureFirstName = "";
        AssureCin = ""; AssureMatricule = "";
        AssureEmployerOrPolice = "";
        BeneficiaryIsInsured = true; BeneficiaryLastName = "";
        BeneficiaryFirstName = ""; BeneficiaryBirthDate = "";
        BeneficiaryRelation = "Assuré lui-même";
        // Clears the existing list in place rather than replacing it, so any holder of the same
        // list sees it emptied.
        Acts.Clear(); ClinicalJustification = ""; Remarks = "";
    }
}
