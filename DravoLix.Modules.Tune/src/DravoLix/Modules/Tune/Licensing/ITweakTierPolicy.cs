using DravoLix.Core.Licensing;
using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Licensing;

/// <summary>
/// Tier gate that decides whether a <see cref="ITweak"/> runs for a given
/// <see cref="LicenseStatus"/>. <para>Returns <c>true</c> when the tweak should be allowed
/// to run; <c>false</c> when it's tier-locked.</para>
/// </summary>
public interface ITweakTierPolicy
{
    /// <summary>True when <paramref name="tweak"/> is in the free-tier set.</summary>
    bool IsFreeTier(ITweak tweak);

    /// <summary>
    /// True when the given tweak is unlocked for the supplied <see cref="LicenseStatus"/>.
    /// </summary>
    bool IsUnlocked(ITweak tweak, LicenseStatus status);
}
