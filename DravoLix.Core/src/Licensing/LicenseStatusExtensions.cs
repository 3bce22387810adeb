namespace DravoLix.Core.Licensing;

/// <summary>
/// Only the tier and trial flag are consulted, so Pro holders need no active trial.
/// </summary>
public static class LicenseStatusExtensions
{
    /// <summary>
    /// True for the Pro tier or while a trial is active.
    /// </summary>
    public static bool HasRecurringPro(this LicenseStatus status) => status.Tier == LicenseTier.Pro || status.TrialActive;
}
