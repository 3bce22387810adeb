namespace DravoLix.Core.TweakEngine;

/// <summary>
/// Extension members shipped alongside <see cref="IElevationAwareTweak"/>.
/// </summary>
public static class ElevationAwareTweakExtensions
{
    /// <summary>
    /// Conservative "does applying, reverting, or auto-rollback on a detected regression need
    /// elevation" check: true unless the tweak type has positively declared
    /// <see cref="IElevationAwareTweak.RequiresElevation"/> = false. A non-elevated caller
    /// driving a batch containing ANY such tweak should surface the existing
    /// <see cref="TweakFailureReason.NotElevated"/> prompt path rather than queueing blind.
    /// </summary>
    public static bool NeedsElevation(this ITweak tweak)
    {
        // A tweak that does not implement IElevationAwareTweak counts as needing elevation. Only
        // an explicit RequiresElevation of false opts out.
        return tweak is not IElevationAwareTweak aware || aware.RequiresElevation;
    }
}
