/*
 * Defines the landmark vocabulary used by the cephalometric module. It holds a fixed catalog of
 * definitions (id, French name, anatomical group, display colour), a mutable landmark placed on an
 * image, and lookup tables keyed by id or by English Aariz names. Both dictionaries ignore case,
 * so "sn" and "Sn" resolve to the same entry. A placed landmark is tied to the catalog only
 * through its Id string.
 */
using System.Text.Json.Serialization;

namespace FendaRio.Module.Ceph.Models;

/// <summary>Définition d'un repère céphalométrique (catalogue).</summary>
public sealed record CephLandmarkDef(string Id, string FrenchName, string Group, string ColorHex);

/// <summary>Repère posé sur la téléradiographie (coordonnées en pixels image).</summary>
public sealed class CephLandmark
{
    /// <summary>
    /// Id is the key the calculator groups and looks up on, ignoring case; Name is display text
    /// only and plays no part in matching.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Image pixel coordinates; the calculator converts distances to millimetres only at the end,
    /// by dividing by its pixels-per-millimetre scale.
    /// </summary>
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>
    /// Defaults to true, so a landmark built without setting it counts in the analysis; set it to
    /// false to keep the point in the list but exclude it from every measurement.
    /// </summary>
    public bool Placed { get; set; } = true;
    /// <summary>
    /// A fraction where the default 1.0 means full confidence.
    /// </summary>
    public double Confidence { get; set; } = 1.0;

    /// <summary>
    /// Left out of JSON because it is derived; 0.873 formats as "87%" (fraction times 100, no
    /// decimals).
    /// </summary>
    [JsonIgnore]
    public string ConfidenceDisplay => $"{Confidence * 100:0}%";
}

/// <summary>Catalogue des 22 repères standards Steiner/Tweed.</summary>
public static class CephLandmarkCatalog
{
    /// <summary>
    /// Array order fixes the order of the 22 entries; each group shares one colour, except that the
    /// lower incisor points use a lighter shade than the upper ones.
    /// </summary>
    public static readonly IReadOnlyList<CephLandmarkDef> Standard = new[]
    {
        new CephLandmarkDef("S",   "Sella (Centre selle turcique)", "Crâne", "#38BDF8"),
        new CephLandmarkDef("N",   "Nasion",                        "Crâne", "#38BDF8"),
        new CephLandmarkDef("Po",  "Porion",                        "Crâne", "#38BDF8"),
        new CephLandmarkDef("Or",  "Orbitale",                      "Crâne", "#38BDF8"),
        new CephLandmarkDef("Ar",  "Articulare",                    "Crâne", "#38BDF8"),
        new CephLandmarkDef("ANS", "Épine Nasale Antérieure (ENA)", "Maxillaire", "#F59E0B"),
        new CephLandmarkDef("PNS", "Épine Nasale Postérieure (ENP)","Maxillaire", "#F59E0B"),
        new CephLandmarkDef("A",   "Point A (Downs / Subspinale)",  "Maxillaire", "#F59E0B"),
        new CephLandmarkDef("B",   "Point B (Supramentale)",        "Mandibule", "#10B981"),
        new CephLandmarkDef("Pog", "Pogonion",                      "Mandibule", "#10B981"),
        new CephLandmarkDef("Gn",  "Gnathion",                      "Mandibule", "#10B981"),
        new CephLandmarkDef("Me",  "Menton",                        "Mandibule", "#10B981"),
        new CephLandmarkDef("Go",  "Gonion",                        "Mandibule", "#10B981"),
        new CephLandmarkDef("U1T", "Bord libre Incisive Sup. (I)",  "Dentaire", "#F43F5E"),
        new CephLandmarkDef("U1A", "Apex Incisive Sup.",            "Dentaire", "#F43F5E"),
        new CephLandmarkDef("L1T", "Bord libre Incisive Inf. (i)",  "Dentaire", "#FB7185"),
        new CephLandmarkDef("L1A", "Apex Incisive Inf.",            "Dentaire", "#FB7185"),
        new CephLandmarkDef("Prn", "Pronasale (Pointe nez)",        "Tissus mous","#A78BFA"),
        new CephLandmarkDef("Sn",  "Subnasale",                     "Tissus mous","#A78BFA"),
        new CephLandmarkDef("Ls",  "Labrale superius",              "Tissus mous","#A78BFA"),
        new CephLandmarkDef("Li",  "Labrale inferius",              "Tissus mous","#A78BFA"),
        new CephLandmarkDef("Pos", "Pogonion cutané",               "Tissus mous","#A78BFA"),
    };

    /// <summary>
    /// Built once from Standard; ToDictionary throws during type initialisation if two ids in
    /// Standard differ only by case.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, CephLandmarkDef> ById =
        Standard.ToDictionary(d => d.Id, StringComparer.OrdinalIgnoreCase);

    /// <summary>Mapping noms Aariz (EN) → identifiants standards.</summary>
    public static readonly IReadOnlyDictionary<string, string> AarizNameToId =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Sella"] = "S",
            ["Nasion"] = "N",
            ["Basion"] = "Ba",
            ["Porion"] = "Po",
            ["Orbitale"] = "Or",
            ["Anterior Nasal Spine"] = "ANS",
            ["Posterior Nasal Spine"] = "PNS",
            ["A-point"] = "A",
            ["B-point"] = "B",
            ["Pogonion"] = "Pog",
            ["Gnathion"] = "Gn",
            ["Menton"] = "Me",
            ["Gonion"] = "Go",
            ["Articulare"] = "Ar",
            ["Upper Incisor Tip"] = "U1T",
            ["Upper Incisor Apex"] = "U1A",
            ["Lower Incisor Tip"] = "L1T",
            ["Lower Incisor Apex"] = "L1A",
            ["Pronasale"] = "Prn",
            ["Subnasale"] = "Sn",
            ["Labrale superius"] = "Ls",
            ["Labrale inferius"] = "Li",
            ["Soft Tissue Pogonion"] = "Pos",
        };
}
