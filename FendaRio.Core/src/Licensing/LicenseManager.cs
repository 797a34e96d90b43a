/*
 * Decides the application's licensing state on this machine from a signed license file or, when
 * there is none, from a recorded trial start date; both files live in one storage directory.
 * Evaluate reads the stored license and passes it to ValidateLicenseContent. That method parses
 * plain JSON or a prefixed Base64 token, checks the Ed25519 signature over the canonical payload,
 * then checks the machine binding, and maps the outcome to a LicenseEvaluationResult.
 * ActivateFromContent runs the same validation and writes the file only for an activated result.
 * The static signing and encoding methods produce documents and tokens in the form the parser
 * reads back.
 */
using System.Text;
using System.Text.Json;

namespace FendaRio.Core.Licensing;

/// <summary>
/// Gestionnaire central des licences SMILE-* (sans serveur fournisseur).
/// </summary>
public sealed class LicenseManager
{
    /// <summary>
    /// Length of the evaluation window in whole days, counted from the first recorded run.
    /// </summary>
    public const int TrialDurationDays = 14;

    private readonly string _storageDir;
    private readonly string _publicKeyBase64;
    /// <summary>
    /// Supplies the current machine identity; it is called on every evaluation rather than cached.
    /// </summary>
    private readonly Func<string> _fingerprintProvider;
    /// <summary>
    /// Clock used for all date comparisons; it must return UTC, because trial start and update
    /// dates are compared as UTC.
    /// </summary>
    private readonly Func<DateTime> _utcNowProvider;

    public string LicenseFilePath => Path.Combine(_storageDir, "license.lic");
    private string TrialFilePath => Path.Combine(_storageDir, "trial_meta.json");

    public LicenseManager(
        string? storageDir = null,
        string? publicKeyBase64 = null,
        Func<string>? fingerprintProvider = null,
        Func<DateTime>? utcNowProvider = null)
    {
        // Defaults to a folder under the user's local application data. The directory is created
        // at construction so later file writes do not fail on a missing folder.
        _storageDir = storageDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FendaRioTools");
        // Key used for every signature check; a key passed by the caller replaces it, so only
        // licenses signed with the matching private key validate.
        _publicKeyBase64 = publicKeyBase64 ?? "bipPXRkb8QHWH9MMoIlSCpVDnN+OH3afpw/3WJmp/rQ=";
        _fingerprintProvider = fingerprintProvider ?? MachineFingerprint.GetCurrent;
        _utcNowProvider = utcNowProvider ?? (() => DateTime.UtcNow);
        Directory.CreateDirectory(_storageDir);
    }

    public string CurrentFingerprint => _fingerprintProvider();

    public LicenseEvaluationResult Evaluate()
    {
        var fp = _fingerprintProvider();
        var now = _utcNowProvider();

        // Once a license file exists, the trial is no longer consulted: a corrupted, mismatched or
        // tampered file returns its failure state rather than falling back to the trial.
        if (File.Exists(LicenseFilePath))
        {
            var raw = File.ReadAllText(LicenseFilePath, Encoding.UTF8);
            var fromFile = ValidateLicenseContent(raw, fp, now);
            _ = fromFile.State;
            return fromFile;
        }

        var trialStart = EnsureTrialStart(now);
        // Partial days are floored, so the count only advances after each full 24 hours; for
        // example, 13.9 days elapsed gives 13 and leaves 1 day.
        var elapsedDays = (int)Math.Floor((now - trialStart).TotalDays);
        // Clamped at zero so an expired trial never reports negative days; a start date in the
        // future gives a negative elapsed count and more than 14 days left.
        var daysLeft = Math.Max(0, TrialDurationDays - elapsedDays);

        if (daysLeft > 0)
        {
            return new LicenseEvaluationResult(
                LicenseState.Trial,
                null,
                new HashSet<SmileModule>(),
                watermarkExports: true,
                trialDaysRemaining: daysLeft,
                hasUpdates: true,
                message: $"Mode Évaluation ({daysLeft} j restant{(daysLeft > 1 ? "s" : "")}) — Impressions avec filigrane.",
                machineFingerprint: fp);
        }

        return new LicenseEvaluationResult(
            LicenseState.TrialExpiredWatermarked,
            null,
            new HashSet<SmileModule>(),
            watermarkExports: true,
            trialDaysRemaining: 0,
            hasUpdates: false,
            message: "Période d'évaluation terminée — Activez votre licence perpétuelle pour retirer le filigrane.",
            machineFingerprint: fp);
    }

    /// <summary>
    /// Checks in a fixed order (parse, signature, machine binding) and stops at the first failure;
    /// each failure result has no modules and keeps watermarking on. The optional arguments default
    /// to the injected fingerprint and clock.
    /// </summary>
    public LicenseEvaluationResult ValidateLicenseContent(
        string rawContent,
        string? expectedFingerprint = null,
        DateTime? nowUtc = null)
    {
        var fp = expectedFingerprint ?? _fingerprintProvider();
        var now = nowUtc ?? _utcNowProvider();
        var doc = TryParseDocument(rawContent);
        if (doc?.Payload is null || string.IsNullOrWhiteSpace(doc.Signature))
        {
            return new LicenseEvaluationResult(
                LicenseState.InvalidTampered, null, new HashSet<SmileModule>(), true, 0, false,
                "Fichier de licence illisible ou corrompu.", fp);
        }

        // The signature covers the canonical re-serialisation of the parsed payload, not the raw
        // text, so whitespace, key order or token wrapping in the file do not affect it. Fields
        // unknown to LicensePayload are dropped before verification.
        var payloadJson = Ed25519Crypto.CanonicalJsonFromObject(doc.Payload);
        if (!Ed25519Crypto.VerifyDetachedBase64(payloadJson, doc.Signature, _publicKeyBase64))
        {
            return new LicenseEvaluationResult(
                LicenseState.InvalidTampered, doc.Payload, new HashSet<SmileModule>(), true, 0, false,
                "Signature cryptographique Ed25519 invalide — licence modifiée ou non authentique.", fp);
        }

        var boundMachine = doc.Payload.MachineFingerprint;
        // A fingerprint of exactly "*" accepts any machine; any other fingerprint is compared
        // case-insensitively.
        if (!string.Equals(boundMachine, "*", StringComparison.Ordinal)
            && !string.Equals(boundMachine, fp, StringComparison.OrdinalIgnoreCase))
        {
            return new LicenseEvaluationResult(
                LicenseState.MachineMismatch, doc.Payload, new HashSet<SmileModule>(), true, 0, false,
                $"Cette licence est liée à un autre poste ({boundMachine}). Contactez FendaRio pour un transfert de poste.", fp);
        }

        // Modules come from the signed module list, not from the SKU catalog.
        var modules = ParseModules(doc.Payload.Modules);
        // Updates count as included while updates_until parses and is not earlier than now. An
        // empty or unparsable date means no updates, but the license stays activated.
        var updateUntilOk = DateTime.TryParse(doc.Payload.UpdatesUntil, out var updUntil)
            && updUntil.ToUniversalTime() >= now;

        // Unknown SKUs still activate; the raw SKU text is shown in place of a display name.
        var skuName = SmileSkuCatalog.TryGet(doc.Payload.ProductSku, out var def)
            ? def.DisplayName
            : doc.Payload.ProductSku;

        var msg = updateUntilOk
            ? $"Licence perpétuelle active ({skuName}) — Mises à jour incluses jusqu'au {FormatFrDate(doc.Payload.UpdatesUntil)}."
            : $"Licence perpétuelle active ({skuName}) — Fonctionne sans limite. Pack mises à jour annuel disponible.";

        return new LicenseEvaluationResult(
            LicenseState.Activated, doc.Payload, modules,
            watermarkExports: false, trialDaysRemaining: 0, hasUpdates: updateUntilOk, message: msg, machineFingerprint: fp);
    }

    /// <summary>
    /// The file is written only after full validation, so invalid input never replaces an existing
    /// license.
    /// </summary>
    public (bool Success, LicenseEvaluationResult Result) ActivateFromContent(string rawContent)
    {
        var check = ValidateLicenseContent(rawContent);
        if (check.State != LicenseState.Activated)
            return (false, check);

        // Stores the decoded JSON rather than the token. TryParseDocument reads either form, so
        // the saved file validates the same way on the next Evaluate.
        var json = NormalizeToJson(rawContent);
        File.WriteAllText(LicenseFilePath, json, Encoding.UTF8);
        return (true, check);
    }

    /// <summary>
    /// Deleting the file sends the next Evaluate back to the trial path, which uses the trial start
    /// already recorded.
    /// </summary>
    public void DeactivateLocalLicense()
    {
        var p = LicenseFilePath;
        if (File.Exists(p)) File.Delete(p);
    }

    /// <summary>
    /// Signs the same canonical form that ValidateLicenseContent verifies, so the result passes the
    /// signature check with the matching public key.
    /// </summary>
    public static SignedLicenseDocument SignPayload(LicensePayload payload, string privateKeyBase64)
    {
        var canonical = Ed25519Crypto.CanonicalJsonFromObject(payload);
        var sig = Ed25519Crypto.SignDetachedBase64(canonical, privateKeyBase64);
        return new SignedLicenseDocument { Payload = payload, Signature = sig };
    }

    public static string SerializeSignedLicense(SignedLicenseDocument doc) =>
        JsonSerializer.Serialize(doc, LicenseJsonOptions.Default);

    /// <summary>
    /// The token is the prefix followed by Base64 of the UTF-8 indented JSON; the parsers strip the
    /// prefix case-insensitively.
    /// </summary>
    public static string EncodeActivationToken(SignedLicenseDocument doc)
    {
        var json = SerializeSignedLicense(doc);
        return $"SMILELIC1.{Convert.ToBase64String(Encoding.UTF8.GetBytes(json))}";
    }

    /// <summary>
    /// Returns null for empty, badly encoded or non-JSON input instead of throwing.
    /// </summary>
    private static SignedLicenseDocument? TryParseDocument(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var trimmed = raw.Trim();
        try
        {
            if (trimmed.StartsWith("SMILELIC1.", StringComparison.OrdinalIgnoreCase))
            {
                var b64 = trimmed["SMILELIC1.".Length..].Trim();
                trimmed = Encoding.UTF8.GetString(Convert.FromBase64String(b64));
            }
            return JsonSerializer.Deserialize<SignedLicenseDocument>(trimmed, LicenseJsonOptions.Default);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only called after validation has succeeded, so this Base64 decode has already worked once on
    /// the same text.
    /// </summary>
    private static string NormalizeToJson(string raw)
    {
        var trimmed = raw.Trim();
        if (trimmed.StartsWith("SMILELIC1.", StringComparison.OrdinalIgnoreCase))
        {
            var b64 = trimmed["SMILELIC1.".Length..].Trim();
            return Encoding.UTF8.GetString(Convert.FromBase64String(b64));
        }
        return trimmed;
    }

    private static HashSet<SmileModule> ParseModules(IEnumerable<string> moduleNames)
    {
        var set = new HashSet<SmileModule>();
        // Unrecognised names are ignored; matching trims and lowercases, so " Forms " counts as
        // forms.
        if (moduleNames is null) return set;
        foreach (var name in moduleNames)
        {
            switch (name.Trim().ToLowerInvariant())
            {
                case "forms": set.Add(SmileModule.Forms); break;
                case "aesthetics": set.Add(SmileModule.Aesthetics); break;
                case "ceph": set.Add(SmileModule.Ceph); break;
            }
        }
        return set;
    }

    /// <summary>
    /// Returns the recorded first-run time. When the file is missing, unreadable or unparsable, it
    /// writes now as the start and returns it, which starts the window again from this call.
    /// </summary>
    private DateTime EnsureTrialStart(DateTime nowUtc)
    {
        try
        {
            if (File.Exists(TrialFilePath))
            {
                var json = File.ReadAllText(TrialFilePath);
                var meta = JsonSerializer.Deserialize<TrialMeta>(json);
                if (meta != null && DateTime.TryParse(meta.FirstRunUtc, out var t))
                    return t.ToUniversalTime();
            }
        }
        catch { /* recréer */ }

        // The round-trip "O" format keeps the UTC marker, so parsing it back and calling
        // ToUniversalTime gives the same instant.
        var fresh = new TrialMeta { FirstRunUtc = nowUtc.ToString("O") };
        File.WriteAllText(TrialFilePath, JsonSerializer.Serialize(fresh));
        return nowUtc;
    }

    /// <summary>
    /// Shows a parsable date as day/month/year; unparsable text is returned unchanged.
    /// </summary>
    private static string FormatFrDate(string iso)
    {
        if (!DateTime.TryParse(iso, out var dt)) return iso;
        return dt.ToString("dd/MM/yyyy");
    }

    /// <summary>
    /// Shape of the trial file; it uses default serializer options, so its JSON key is FirstRunUtc.
    /// </summary>
    private sealed class TrialMeta
    {
        public string FirstRunUtc { get; set; } = "";
    }
}
