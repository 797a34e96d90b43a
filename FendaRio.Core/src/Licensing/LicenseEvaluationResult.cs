namespace FendaRio.Core.Licensing;

/// <summary>
/// Result of one licence evaluation: state, unlocked modules and the message shown to the user.
/// </summary>
public sealed class LicenseEvaluationResult
{
    public LicenseState State { get; }
    public LicensePayload? Payload { get; }
    public IReadOnlySet<SmileModule> Modules { get; }
    public bool WatermarkExports { get; }
    public int TrialDaysRemaining { get; }
    public bool HasUpdates { get; }
    public string StatusMessage { get; }
    public string MachineFingerprint { get; }

    public LicenseEvaluationResult(
        LicenseState state,
        LicensePayload? payload,
        HashSet<SmileModule> modules,
        bool watermarkExports,
        int trialDaysRemaining,
        bool hasUpdates,
        string message,
        string machineFingerprint)
    {
        State = state;
        Payload = payload;
        Modules = modules;
        WatermarkExports = watermarkExports;
        TrialDaysRemaining = trialDaysRemaining;
        HasUpdates = hasUpdates;
        StatusMessage = message;
        MachineFingerprint = machineFingerprint;
    }

    /// <summary>
    /// Only an activated licence unlocks modules, so the trial watermarks every module.
    /// </summary>
    public bool IsModuleLicensed(SmileModule module) =>
        State == LicenseState.Activated && Modules.Contains(module);
}
