using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.DetectOnly;

/// <summary>
/// Sub-interface for detect-only tweaks that synthesise a <see cref="SystemFact"/>
/// from the host for use by the recommendation engine.
/// </summary>
public interface ISystemFactTweak : ITweak
{
    /// <summary>
    /// Synthesise a <see cref="SystemFact"/> from the live host.
    /// </summary>
    Task<SystemFact> ReadFactAsync(CancellationToken ct = default);
}

/// <summary>
/// Recommendation-engine status taxonomy: the host's "is this optimally configured?"
/// classification, which gates <i>whether a recommendation should be raised</i>.
/// </summary>
public enum SystemFactStatus
{
    /// <summary>No reading. Probe failed or the tweak ran on a host without the relevant capability.</summary>
    Unknown = 0,

    /// <summary>
    /// Fact reading shows correctly + optimally configured.
    /// </summary>
    Optimal = 1,

    /// <summary>Fact reading shows a sub-optimal configuration.</summary>
    Suboptimal = 2,
}
