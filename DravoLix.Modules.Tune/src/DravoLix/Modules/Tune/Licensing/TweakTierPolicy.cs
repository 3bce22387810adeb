using DravoLix.Core.Licensing;
using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Licensing;

/// <summary>
/// The <see cref="ITweakTierPolicy"/> Tune supplies: Core ships the mechanism, the module ships the
/// tiering. The essential latency, input, network, storage and Windows tweaks and every Diagnostics
/// category tweak stay free; every other tweak needs Pro.
///
/// Not registered by this project — the app's composition root does that:
///
/// <code>services.AddSingleton&lt;ITweakTierPolicy, TweakTierPolicy&gt;();</code>
/// </summary>
public sealed class TweakTierPolicy : ITweakTierPolicy
{
    /// <summary>
    /// The tweaks that stay free regardless of the license tier.
    /// </summary>
    public static IReadOnlySet<string> EssentialTweakIds { get; } = new HashSet<string>(
    [
        "latency.timer-resolution",
        "latency.mouse-acceleration",
        "latency.game-dvr",
        "windows.game-mode",
        "windows.game-bar-capture",
        "windows.startup-items",
        "network.nagle",
        "network.qos",
        "storage.trim",
        "storage.shader-cache",
        "storage.page-file",
        "windows.transparency-effects",
        "windows.startup-delay",
        "windows.taskbar-widgets"
    ], StringComparer.Ordinal);

    public bool IsFreeTier(ITweak tweak)
    {
        // A null tweak throws here, including when it arrives through either IsUnlocked overload.
        ArgumentNullException.ThrowIfNull(tweak);
        // Every Diagnostics tweak is free whatever its id. The id list matches ordinally, so case
        // must match exactly.
        return tweak.Category == TweakCategory.Diagnostics ||
               EssentialTweakIds.Contains(tweak.Id);
    }

    public bool IsUnlocked(ITweak tweak, LicenseStatus status)
        => IsFreeTier(tweak) || status.Tier == LicenseTier.Pro;

    public bool IsUnlocked(ITweak tweak, ILicenseService license)
    {
        ArgumentNullException.ThrowIfNull(license);
        // The licence is read once, at call time, so a later status change needs a fresh call.
        return IsUnlocked(tweak, license.CurrentStatus);
    }
}
