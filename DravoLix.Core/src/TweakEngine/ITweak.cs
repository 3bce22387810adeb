namespace DravoLix.Core.TweakEngine;

/// <summary>
/// One tweak as the suite lists it: identity, category, risk, the plain-language explanation, and
/// a read-only check of its current state. Tweaks that can change the machine also implement
/// <see cref="IApplicableTweak"/>; detect-only tweaks implement this interface alone.
/// </summary>
public interface ITweak
{
    string Id { get; }
    string Name { get; }
    TweakCategory Category { get; }
    TweakRisk Risk { get; }
    string Explanation { get; }
    string ArticleUrl { get; }

    /// <summary>The last before/after measurement on this machine, or null when none was taken.</summary>
    TweakImpact? LastMeasuredImpact { get; }

    /// <summary>Reads the current state without changing anything.</summary>
    Task<TweakDetectionResult> DetectAsync(CancellationToken ct = default);
}

/// <summary>
/// A tweak that can be applied and reverted. Each implementation captures its own prior state on
/// the first apply and restores it on revert; <see cref="ITweakEngine"/> groups several of them into
/// one transaction.
/// </summary>
public interface IApplicableTweak : ITweak
{
    Task<TweakApplyResult> ApplyAsync(CancellationToken ct = default);

    Task<TweakApplyResult> RevertAsync(CancellationToken ct = default);
}

/// <summary>
/// A tweak that states whether applying or reverting it needs administrator rights. See
/// <see cref="ElevationAwareTweakExtensions.NeedsElevation"/> for tweaks that do not say.
/// </summary>
public interface IElevationAwareTweak
{
    bool RequiresElevation { get; }
}

/// <summary>
/// A tweak whose fix the user makes by hand (e.g. in Windows Settings) because Windows protects the
/// setting from other apps.
/// </summary>
public interface IManualFixTweak
{
    /// <summary>True when the fix can only be made by the user.</summary>
    bool RequiresManualFix { get; }

    /// <summary>The page that holds the setting (e.g. an <c>ms-settings:</c> URI), or null.</summary>
    string? ManualFixUri { get; }

    /// <summary>The button text for <see cref="ManualFixUri"/>; null keeps the default label.</summary>
    string? ManualFixLabel { get; }
}
