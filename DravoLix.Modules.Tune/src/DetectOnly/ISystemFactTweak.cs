namespace DravoLix.Modules.Tune.Tweaks.DetectOnly;

using System.Threading;
using System.Threading.Tasks;
using DravoLix.Core.TweakEngine;

/// <summary>
/// A tweak that reports a fact about the machine rather than a setting that can be switched.
///
/// <para>
/// <see cref="ITweak"/> is a contract over a detect / apply / verify / roll back lifecycle. A storage
/// type is not on that lifecycle at all: Windows is not made NVMe-backed or SATA-backed by clicking,
/// and nothing about it ever flips.
/// </para>
///
/// <para>
/// Fact tweaks therefore implement this interface alongside <see cref="ITweak"/>: the mandatory
/// apply member throws, exactly like any other detection-only tweak, and the fact itself is read
/// through <see cref="ReadFactAsync"/>.
/// </para>
/// </summary>
public interface ISystemFactTweak : ITweak
{
    /// <summary>
    /// Reads the fact about this machine. Never throws for a failed read - that is
    /// <see cref="SystemFactStatus.Unknown"/> - so every fact tweak can be rendered without a
    /// guarded call.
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
