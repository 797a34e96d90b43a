namespace FendaRio.Core.Licensing;

/// <summary>
/// Not a flag set; a licence holds exactly one state.
/// </summary>
public enum LicenseState
{
    Activated,

    EvaluationTrial,

    TrialExpiredWatermarked,

    InvalidTampered,

    MachineMismatch,
}
