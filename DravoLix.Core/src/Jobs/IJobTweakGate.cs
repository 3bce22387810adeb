using DravoLix.Core.Licensing;

namespace DravoLix.Core.Jobs;

/// <summary>
/// Tells a job whether a tweak is withheld on the user's plan, so the job names it as a Pro
/// feature instead of applying it.
/// </summary>
public interface IJobTweakGate
{
    /// <summary>True when the tweak is locked under <paramref name="status"/>.</summary>
    bool IsLocked(string tweakId, LicenseStatus status);
}
