using System.Text;
using System.Text.Json;

namespace FendaRio.Core.Config;

/// <summary>
/// Stockage local du profil cabinet (JSON), dans le même dossier que la licence.
/// </summary>
public sealed class ClinicProfileStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _storageDir;

    public string ProfileFilePath => Path.Combine(_storageDir, "clinic_profile.json");

    public ClinicProfileStore(string? storageDir = null)
    {
        _storageDir = storageDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FendaRioTools");
        Directory.CreateDirectory(_storageDir);
    }

    /// <summary>
    /// Without a saved file a new, unconfigured profile is returned, so the first run opens the
    /// profile window.
    /// </summary>
    public ClinicProfile Load()
    {
        if (!File.Exists(ProfileFilePath)) return new ClinicProfile();
        var json = File.ReadAllText(ProfileFilePath, Encoding.UTF8);
        return JsonSerializer.Deserialize<ClinicProfile>(json, JsonOptions) ?? new ClinicProfile();
    }

    public void Save(ClinicProfile profile) =>
        File.WriteAllText(ProfileFilePath, JsonSerializer.Serialize(profile, JsonOptions), Encoding.UTF8);
}
