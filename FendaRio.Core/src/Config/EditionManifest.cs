using System.Text.Json;
using FendaRio.Core.Licensing;

namespace FendaRio.Core.Config;

/// <summary>
/// Édition installée, lue dans edition.json à côté de l'exécutable : le SKU vendu fixe le titre,
/// les onglets visibles et le module ouvert au démarrage.
/// </summary>
public sealed class EditionManifest
{
    public string Sku { get; set; } = SmileSkuCatalog.SmilePack;

    private SkuDefinition Definition => SmileSkuCatalog.All[Sku];

    public string AppTitle => Definition.DisplayName;

    public static EditionManifest LoadFromAppDirectory(string? appDirectory = null)
    {
        var path = Path.Combine(appDirectory ?? AppContext.BaseDirectory, "edition.json");
        return JsonSerializer.Deserialize<EditionManifest>(File.ReadAllText(path),
                   new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
               ?? new EditionManifest();
    }

    public bool ShowsModuleTab(SmileModule module) =>
        Definition.Modules.Contains(SmileSkuCatalog.ModuleKey(module));

    /// <summary>The first module the SKU lists opens at start.</summary>
    public SmileModule GetDefaultSmileModule() =>
        Enum.GetValues<SmileModule>().First(m => SmileSkuCatalog.ModuleKey(m) == Definition.Modules[0]);
}
