/*
 * Tests licence trial, activation and refusal through LicenseManager, using a throwaway directory,
 * a fixed machine fingerprint and a fixed clock. xUnit builds a new instance for each test, so
 * each test gets its own folder and its own Ed25519 key pair. Manager injects the fingerprint and
 * time into the manager. Signed signs payloads with the private half of the key pair whose public
 * half that manager trusts. Licences are fed in either as SMILELIC1 tokens or as serialized JSON,
 * and the tests then check the resulting state, status message and per-module flags.
 */
using FendaRio.Core.Licensing;
using Xunit;

namespace FendaRio.Tests;

public class LicensingTests : IDisposable
{
    private const string Fingerprint = "FR-TEST-0001";
    /// <summary>
    /// A fixed UTC instant keeps trial day counts stable; tests move time by passing an offset of
    /// it to Manager.
    /// </summary>
    private static readonly DateTime Now = new(2026, 3, 1, 9, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Dispose deletes this folder recursively, so any licence file written by a test does not
    /// reach the next one.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("fendario_lic_").FullName;
    private readonly (string PublicKeyBase64, string PrivateKeyBase64) _keys = Ed25519Crypto.GenerateKeyPair();

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// A null now falls back to the fixed Now, while the fingerprint is always Fingerprint, so only
    /// the clock varies between managers.
    /// </summary>
    private LicenseManager Manager(DateTime? now = null) =>
        new(_dir, _keys.PublicKeyBase64, () => Fingerprint, () => now ?? Now);

    /// <summary>
    /// Module names are passed through unchanged, letting tests check how activation normalizes
    /// them; the tests use "*" as the machine for a licence valid on any machine.
    /// </summary>
    private SignedLicenseDocument Signed(string machine, params string[] modules) =>
        LicenseManager.SignPayload(new LicensePayload
        {
            ProductSku = SmileSkuCatalog.SmileCeph,
            Modules = modules.ToList(),
            LicenseeName = "Dr. Test",
            MachineFingerprint = machine,
            IssuedAt = "2026-02-01",
            UpdatesUntil = "2027-02-01"
        }, _keys.PrivateKeyBase64);

    [Fact]
    public void FreshInstall_IsTrialFor14Days_ThenExpires_AndWatermarksEveryModule()
    {
        var trial = Manager().Evaluate();
        Assert.Equal(LicenseState.Trial, trial.State);
        Assert.Equal(14, trial.TrialDaysRemaining);
        Assert.All(Enum.GetValues<SmileModule>(), m => Assert.False(trial.IsModuleLicensed(m)));

        // Fifteen days after install is past the 14-day trial, and the remaining days are expected
        // to be 0 rather than negative.
        var expired = Manager(Now.AddDays(15)).Evaluate();
        Assert.Equal(LicenseState.TrialExpiredWatermarked, expired.State);
        Assert.Equal(0, expired.TrialDaysRemaining);
        Assert.False(expired.IsModuleLicensed(SmileModule.Forms));
    }

    [Fact]
    public void ActivationToken_BoundToThisMachine_UnlocksOnlyItsModules()
    {
        var manager = Manager();
        // Wraps the signed document in the token format, whose SMILELIC1. prefix is asserted next.
        var token = LicenseManager.EncodeActivationToken(Signed(Fingerprint, "ceph"));
        Assert.StartsWith("SMILELIC1.", token);

        var (success, result) = manager.ActivateFromContent(token);

        Assert.True(success, result.StatusMessage);
        Assert.True(File.Exists(manager.LicenseFilePath));
        var eval = manager.Evaluate();
        Assert.Equal(LicenseState.Activated, eval.State);
        Assert.Contains("SmileCeph AI", eval.StatusMessage);
        Assert.True(eval.IsModuleLicensed(SmileModule.Ceph));
        Assert.False(eval.IsModuleLicensed(SmileModule.Forms));
        Assert.False(eval.IsModuleLicensed(SmileModule.Aesthetics));
    }

    [Fact]
    public void PlainJsonLicence_ForAnyMachine_IsAccepted()
    {
        var manager = Manager();
        // The padded, capitalized " Aesthetics " still has to unlock SmileModule.Aesthetics, so
        // the test expects module names to be trimmed and compared without regard to case.
        var json = LicenseManager.SerializeSignedLicense(Signed("*", "forms", " Aesthetics "));

        var (success, _) = manager.ActivateFromContent(json);

        Assert.True(success);
        var eval = manager.Evaluate();
        Assert.True(eval.IsModuleLicensed(SmileModule.Forms));
        Assert.True(eval.IsModuleLicensed(SmileModule.Aesthetics));
        Assert.False(eval.IsModuleLicensed(SmileModule.Ceph));
    }

    [Fact]
    public void TamperedForeignOrUnreadableLicences_AreRefused_AndKeepTheStoredOne()
    {
        var manager = Manager();
        Assert.True(manager.ActivateFromContent(LicenseManager.EncodeActivationToken(Signed(Fingerprint, "ceph"))).Success);
        var stored = File.ReadAllText(manager.LicenseFilePath);

        var tampered = Signed(Fingerprint, "ceph");
        // The module is added after signing, so the payload no longer matches its signature.
        tampered.Payload.Modules.Add("forms");
        var (ok1, r1) = manager.ActivateFromContent(LicenseManager.SerializeSignedLicense(tampered));
        Assert.False(ok1);
        Assert.Equal(LicenseState.InvalidTampered, r1.State);
        Assert.Contains("Signature cryptographique Ed25519 invalide", r1.StatusMessage);

        var (ok2, r2) = manager.ActivateFromContent(LicenseManager.EncodeActivationToken(Signed("FR-OTHER-9999", "ceph")));
        Assert.False(ok2);
        Assert.Equal(LicenseState.MachineMismatch, r2.State);
        Assert.Contains("FR-OTHER-9999", r2.StatusMessage);

        var (ok3, r3) = manager.ActivateFromContent("SMILELIC1.pas-une-licence");
        Assert.False(ok3);
        Assert.Equal(LicenseState.InvalidTampered, r3.State);
        Assert.Equal("Fichier de licence illisible ou corrompu.", r3.StatusMessage);

        // None of the three refused activations may overwrite the licence stored by the first one.
        Assert.Equal(stored, File.ReadAllText(manager.LicenseFilePath));
        Assert.True(manager.Evaluate().IsModuleLicensed(SmileModule.Ceph));
    }

    [Fact]
    public void LicenceSignedWithAnotherKey_IsNotAuthentic()
    {
        var other = Ed25519Crypto.GenerateKeyPair();
        // Signed with a key pair the manager does not trust, so the signature check alone must
        // reject it.
        var doc = LicenseManager.SignPayload(new LicensePayload { MachineFingerprint = "*", Modules = ["forms"] }, other.PrivateKeyBase64);

        var result = Manager().ValidateLicenseContent(LicenseManager.SerializeSignedLicense(doc));

        Assert.Equal(LicenseState.InvalidTampered, result.State);
    }
}
