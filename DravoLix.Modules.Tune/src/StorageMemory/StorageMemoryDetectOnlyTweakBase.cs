using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.StorageMemory;

/// <summary>
/// Base for the storage &amp; memory tweaks that only report: each one reads a configuration or a
/// measurement and never changes it.
/// </summary>
public abstract class StorageMemoryDetectOnlyTweakBase : DetectOnlyTweakBase
{
    /// <summary>Creates a detect-only storage &amp; memory tweak.</summary>
    protected StorageMemoryDetectOnlyTweakBase(
        string id, string displayName, TweakRisk risk, string description, string learnMoreUrl)
        : base(id, displayName, risk, description, learnMoreUrl)
    {
    }
}
