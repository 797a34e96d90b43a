using System.Collections.Generic;

namespace FendaRio.Module.Forms.Models;

/// <summary>
/// Enumerates the insurance bodies for which claim forms are produced.
/// </summary>
public enum OrganismType
{
    Cnss,         // Caisse Nationale de Sécurité Sociale — AMO
    Cnops,        // Caisse Nationale des Organismes de Prévoyance Sociale — AMO
    Axa,          // AXA — Déclaration de maladie & soins dentaires
    Wafa,         // Wafa Assurance — Déclaration de maladie
    AtlantaSanad, // AtlantaSanad — Déclaration de maladie
    Pec           // PEC / Entente préalable — Prise en charge
}

/// <summary>
/// Branding, reference codes and indicative reimbursement rate bound to each organism type.
/// </summary>
public sealed record OrganismMeta(
    OrganismType Type,
    string ShortName,
    string OfficialTitle,
    string ReferenceCode,
    string AccentHex,
    decimal IndicativeRate // CNSS/PEC → 0.70, CNOPS/AXA/Wafa/AtlantaSanad → 0.80
);

public static class OrganismCatalog
{
    /// <summary>
    /// Every OrganismType value must have an entry here, because IndicativeReimbursementMad indexes
    /// this dictionary directly and a missing key throws.
    /// </summary>
    public static readonly IReadOnlyDictionary<OrganismType, OrganismMeta> All = new Dictionary<OrganismType, OrganismMeta>
    {
        [OrganismType.Cnss] = new(OrganismType.Cnss, "CNSS", "FEUILLE DE SOINS DENTAIRES — CNSS / AMO", "Réf. 610-1-04 • ANAM 1.2.03.01", "#0B4F8C", 0.70m),
        [OrganismType.Cnops] = new(OrganismType.Cnops, "CNOPS", "FEUILLE DE SOINS DENTAIRES — CNOPS / AMO", "Réf. ANAM 1.1.01.01", "#0F766E", 0.80m),
        [OrganismType.Axa] = new(OrganismType.Axa, "AXA", "DÉCLARATION DE MALADIE & SOINS DENTAIRES — AXA", "Réf. DM/PCS/201901-DIG", "#1D4ED8", 0.80m),
        [OrganismType.Wafa] = new(OrganismType.Wafa, "Wafa Assurance", "DÉCLARATION DE MALADIE — WAFA ASSURANCE", "Réf. 19060481", "#B45309", 0.80m),
        [OrganismType.AtlantaSanad] = new(OrganismType.AtlantaSanad, "AtlantaSanad", "DÉCLARATION DE MALADIE — ATLANTASANAD", "Réf. ATL-2021", "#991B1B", 0.80m),
        [OrganismType.Pec] = new(OrganismType.Pec, "PEC / Entente", "DEMANDE D'ENTENTE PRÉALABLE / PRISE EN CHARGE (PEC)", "Format Clinique Standard Maroc", "#1E293B", 0.70m)
    };
}
