/*
 * Covers configuration helpers, each run against a per-instance temporary directory. The clinic
 * profile store saves and reloads a profile. The privacy guard removes the PDF files it created.
 * The edition manifest, read from edition.json, decides the app title, the visible module tabs and
 * the default module.
 */
using FendaRio.Core.Config;
using FendaRio.Core.Licensing;
using Xunit;

namespace FendaRio.Tests;

public class CoreConfigTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("fendario_cfg_").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void ClinicProfile_IsSavedAndLoadedBack_WithCalibrationAndPrintCount()
    {
        // A store over an empty directory still loads a profile, one not yet configured.
        var store = new ClinicProfileStore(_dir);
        var first = store.Load();
        Assert.False(first.IsConfigured);

        first.PractitionerName = "Amrani";
        first.City = "Rabat";
        first.PrintCount = 21;
        // Calibration is stored per printer key; a key never set reads back as zero offsets.
        first.SetCalibration("DEFAULT", new PrinterCalibration { OffsetXMm = 1.5, OffsetYMm = -2 });
        store.Save(first);

        // A new store instance shows that the values came from disk, not from the first object.
        var loaded = new ClinicProfileStore(_dir).Load();
        Assert.True(loaded.IsConfigured);
        // The display name adds the Dr. prefix to the saved practitioner name.
        Assert.Equal("Dr. Amrani", loaded.DisplayPractitioner);
        Assert.Equal("Rabat", loaded.City);
        Assert.Equal(21, loaded.PrintCount);
        Assert.Equal(1.5, loaded.GetCalibration("DEFAULT").OffsetXMm);
        Assert.Equal(-2, loaded.GetCalibration("DEFAULT").OffsetYMm);
        Assert.Equal(0, loaded.GetCalibration("AUTRE").OffsetXMm);
    }

    [Fact]
    public void PrivacyGuard_WipesEveryEphemeralFileItCreated()
    {
        var guard = new SessionPrivacyGuard();
        // The file name begins with the given prefix and holds exactly the bytes passed.
        var a = guard.CreateEphemeralPdfFile([1, 2, 3], "smileform_cnss");
        var b = guard.CreateEphemeralPdfFile([4], "smileceph_rapport");
        Assert.StartsWith("smileform_cnss", Path.GetFileName(a));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(a));

        guard.WipeAllEphemeralFiles();

        Assert.False(File.Exists(a));
        Assert.False(File.Exists(b));
    }

    [Fact]
    public void Edition_SetsTitleTabsAndDefaultModule_FromItsSku()
    {
        // The manifest is re-read from disk on each load, so overwriting edition.json switches the
        // edition within one test.
        File.WriteAllText(Path.Combine(_dir, "edition.json"), "{ \"sku\": \"SMILE-FORM\" }");
        var form = EditionManifest.LoadFromAppDirectory(_dir);
        Assert.Equal("SmileForm", form.AppTitle);
        Assert.True(form.ShowsModuleTab(SmileModule.Forms));
        Assert.False(form.ShowsModuleTab(SmileModule.Aesthetics));
        Assert.False(form.ShowsModuleTab(SmileModule.Ceph));
        Assert.Equal(SmileModule.Forms, form.GetDefaultSmileModule());

        File.WriteAllText(Path.Combine(_dir, "edition.json"), "{ \"sku\": \"SMILE-CEPH\" }");
        Assert.Equal(SmileModule.Ceph, EditionManifest.LoadFromAppDirectory(_dir).GetDefaultSmileModule());
    }

    [Fact]
    public void ShippedEdition_IsTheFullPack()
    {
        // Assuming the usual bin/configuration/framework output layout, five levels up from the
        // test output reaches the folder above tests. This reads the edition.json of the shell
        // project itself.
        var shipped = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "FendaRio.Shell");
        var pack = EditionManifest.LoadFromAppDirectory(shipped);
        Assert.Equal("SmilePack Outils", pack.AppTitle);
        // Every value of SmileModule must have its tab shown.
        Assert.All(Enum.GetValues<SmileModule>(), m => Assert.True(pack.ShowsModuleTab(m)));
    }
}
