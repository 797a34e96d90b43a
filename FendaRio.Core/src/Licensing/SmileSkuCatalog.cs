/*
 * Maps SKU codes to display names, taglines, prices and module lists in a case-insensitive
 * dictionary. It also maps each module to the lowercase key used in license module lists.
 * LicenseManager uses the lookup only for the display name in its status message; the modules it
 * grants come from the license itself.
 */
using System.Collections.Generic;

namespace FendaRio.Core.Licensing;

/// <summary>
/// Modules holds the same lowercase keys that the license module parser recognises.
/// </summary>
public sealed record SkuDefinition(
    string Sku,
    string DisplayName,
    string Tagline,
    int PriceMad,
    string[] Modules,
    string KeyPrefix);

/// <summary>
/// Catalogue des SKUs commerciaux FendaRio (3 outils autonomes + pack complet).
/// Prix en dirham marocain (MAD).
/// </summary>
public static class SmileSkuCatalog
{
    public const string SmileForm = "SMILE-FORM";
    public const string SmileAesthetics = "SMILE-AESTH";
    public const string SmileCeph = "SMILE-CEPH";
    public const string SmilePack = "SMILE-PACK";

    /// <summary>
    /// Gives the exact keys the module parser accepts; any enum value not listed here throws.
    /// </summary>
    public static string ModuleKey(SmileModule module) => module switch
    {
        SmileModule.Forms => "forms",
        SmileModule.Aesthetics => "aesthetics",
        SmileModule.Ceph => "ceph",
        _ => throw new ArgumentOutOfRangeException(nameof(module))
    };

    /// <summary>
    /// Lookup ignores case; on a miss def is null despite its non-nullable type, so callers must
    /// check the return value first.
    /// </summary>
    public static bool TryGet(string sku, out SkuDefinition def) => All.TryGetValue(sku, out def!);

    /// <summary>
    /// The key comparer ignores case, so a lowercase code such as "smile-pack" still finds the pack
    /// entry. Each record repeats its own key as Sku and KeyPrefix, and the pack lists all three
    /// module keys.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, SkuDefinition> All = new Dictionary<string, SkuDefinition>(StringComparer.OrdinalIgnoreCase)
    {
        [SmileForm] = new(
            Sku: SmileForm,
            DisplayName: "SmileForm",
            Tagline: "Feuille de Soins Express (CNSS, CNOPS, Mutuelles & PEC)",
            PriceMad: 600,
            Modules: new[] { "forms" },
            KeyPrefix: SmileForm),

        [SmileAesthetics] = new(
            Sku: SmileAesthetics,
            DisplayName: "SmileAesthetics",
            Tagline: "Esthétique & Injections Péri-Orale (Cartographie, Simulateur, Golden Ratio)",
            PriceMad: 500,
            Modules: new[] { "aesthetics" },
            KeyPrefix: SmileAesthetics),

        [SmileCeph] = new(
            Sku: SmileCeph,
            DisplayName: "SmileCeph AI",
            Tagline: "Céphalométrie IA Locale (Steiner, Tweed & Rapport A4)",
            PriceMad: 1500,
            Modules: new[] { "ceph" },
            KeyPrefix: SmileCeph),

        [SmilePack] = new(
            Sku: SmilePack,
            DisplayName: "SmilePack Outils",
            Tagline: "Pack Complet des 3 Outils Autonomes FendaRio",
            PriceMad: 2200,
            Modules: new[] { "forms", "aesthetics", "ceph" },
            KeyPrefix: SmilePack),
    };
}
