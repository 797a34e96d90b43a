/*
 * Holds fixed reference data as static read-only lists: two tooth-number lists and a table of
 * treatment entries, built once when the class is first used and never changed by this code. The
 * adult list has 32 FDI numbers and the child list 20. Each runs across the upper arch from
 * quadrant 1 into quadrant 2, then across the lower arch from quadrant 4 into quadrant 3. So adult
 * index 0 is 18 and index 16 is 48, while child index 0 is 55 and index 10 is 85. Nothing here
 * looks entries up by code, so callers do any lookup themselves.
 */
using System.Collections.Generic;

namespace FendaRio.Core.Catalogs;

/// <summary>
/// Canonical price list and treatment descriptions for Moroccan private practice.
/// </summary>
public static class MoroccanDentalCatalog
{
    /// <summary>Adult permanent dentition — FDI notation left-to-right per assignment.</summary>
    public static readonly IReadOnlyList<string> AdultFdiTeeth =
    [
        "18", "17", "16", "15", "14", "13", "12", "11", "21", "22", "23", "24", "25", "26", "27", "28",
        "48", "47", "46", "45", "44", "43", "42", "41", "31", "32", "33", "34", "35", "36", "37", "38"
    ];

    /// <summary>Primary (deciduous) dentition — FDI child quadrants.</summary>
    public static readonly IReadOnlyList<string> ChildFdiTeeth =
    [
        "55", "54", "53", "52", "51", "61", "62", "63", "64", "65",
        "85", "84", "83", "82", "81", "71", "72", "73", "74", "75"
    ];

    /// <summary>
    /// Each of the 37 entries passes, in order, a distinct code, a French label, a category, a
    /// letter group, an integer and a decimal amount. The amount is not derived from the integer:
    /// SC-07 pairs 7 with 350 while D-16 pairs 16 with 300. The number inside a code need not match
    /// the integer either, as RX-01 carries 6. Categories and letter groups do not map one to one,
    /// since Parodontologie mixes SC and D and two categories use HN. Codes stay distinct even when
    /// values repeat, as SPR-50 and SPR-50B both hold 50 and 2500.
    /// </summary>
    public static readonly IReadOnlyList<DentalActItem> Acts =
    [
        new("C-01", "Consultation dentaire", "Consultation", "C", 1, 200m),
        new("CS-01", "Consultation spécialiste (ODF / Paro / Implant)", "Consultation", "CS", 1, 300m),
        new("RX-01", "Radiographie rétro-alvéolaire (RVG)", "Radiologie", "Z", 6, 100m),
        new("RX-02", "Radiographie panoramique dentaire", "Radiologie", "Z", 16, 250m),
        new("RX-03", "Téléradiographie de profil (Céphalométrie)", "Radiologie", "Z", 16, 300m),
        new("SC-07", "Traitement d'une carie 1 face (Composite / Obturation)", "Soins Conservateurs", "SC", 7, 350m),
        new("SC-12", "Traitement d'une carie 2 faces (Composite)", "Soins Conservateurs", "SC", 12, 450m),
        new("SC-17", "Traitement d'une carie 3 faces ou plus", "Soins Conservateurs", "SC", 17, 600m),
        new("SC-14", "Pulpectomie / Traitement canalaire incisive ou canine", "Endodontie", "SC", 14, 600m),
        new("SC-20", "Traitement endodontique prémolaire (1 à 2 canaux)", "Endodontie", "SC", 20, 800m),
        new("SC-34", "Traitement endodontique molaire (3 à 4 canaux)", "Endodontie", "SC", 34, 1200m),
        new("SC-15", "Retraitement endodontique par canal", "Endodontie", "SC", 15, 500m),
        new("SC-12D", "Détartrage complet haut et bas + polissage", "Parodontologie", "SC", 12, 400m),
        new("D-20P", "Surfaçage radiculaire (par quadrant)", "Parodontologie", "D", 20, 600m),
        new("D-30P", "Curetage parodontal / Lambeau d'assainissement", "Parodontologie", "D", 30, 1000m),
        new("D-16", "Extraction d'une dent permanente (simple)", "Chirurgie", "D", 16, 300m),
        new("D-10", "Extraction d'une dent temporaire (dent de lait)", "Chirurgie", "D", 10, 200m),
        new("D-33", "Extraction chirurgicale (dent incluse / racine résiduelle)", "Chirurgie", "D", 33, 800m),
        new("D-50", "Extraction dent de sagesse incluse / enclavée", "Chirurgie", "D", 50, 1500m),
        new("D-25", "Résection apicale / Curetage péri-apical", "Chirurgie", "D", 25, 1000m),
        new("D-15", "Incision et drainage d'abcès dentaire", "Chirurgie", "D", 15, 300m),
        new("SPR-50", "Couronne céramo-métallique (CCM)", "Prothèse Fixe", "SPR", 50, 2500m),
        new("SPR-60", "Couronne tout céramique / Zircone", "Prothèse Fixe", "SPR", 60, 3500m),
        new("SPR-30", "Inlay-Core / Reconstitution corono-radiculaire coulée", "Prothèse Fixe", "SPR", 30, 900m),
        new("SPR-50B", "Élément intermédiaire de bridge (par élément)", "Prothèse Fixe", "SPR", 50, 2500m),
        new("SPR-40", "Prothèse amovible partielle résine (1 à 3 dents)", "Prothèse Amovible", "SPR", 40, 1800m),
        new("SPR-65", "Prothèse amovible stellite (châssis métallique)", "Prothèse Amovible", "SPR", 65, 3800m),
        new("SPR-90", "Prothèse totale complète (1 arcade)", "Prothèse Amovible", "SPR", 90, 4000m),
        new("SPR-15", "Réparation / Rebasage de prothèse amovible", "Prothèse Amovible", "SPR", 15, 500m),
        new("TO-05", "Bilan orthodontique complet + moulages + céphalométrie", "Orthodontie", "TO", 5, 1000m),
        new("TO-90", "Traitement ODF multi-attaches (Semestre 1 à 6)", "Orthodontie", "TO", 90, 4500m),
        new("TO-45", "Appareillage orthopédique / interceptif amovible", "Orthodontie", "TO", 45, 2500m),
        new("TO-75", "Contention orthodontique (1ère année)", "Orthodontie", "TO", 75, 1800m),
        new("IMP-01", "Pose d'implant dentaire en titane (hors prothèse)", "Implantologie", "HN", 1, 6500m),
        new("IMP-02", "Couronne céramo-zircone sur implant + pilier", "Implantologie", "HN", 1, 3500m),
        new("EST-01", "Éclaircissement dentaire au fauteuil (Blanchiment)", "Esthétique", "HN", 1, 2500m),
        new("EST-02", "Facette céramique pelliculaire (par dent)", "Esthétique", "HN", 1, 4000m)
    ];
}
