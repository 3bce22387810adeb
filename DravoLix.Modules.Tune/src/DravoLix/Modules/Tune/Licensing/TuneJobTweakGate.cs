using DravoLix.Core.Jobs;
using DravoLix.Core.Licensing;
using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Licensing;

/// <summary>
/// The Tune module's job-level tweak gate: it answers "is this tweak locked?" from the module's own
/// catalog with Tune's own tier policy, so the shell's path batch carries no knowledge of which tweak
/// tier is free. The adapters are the app's composition root to register:
///
/// <code>
/// services.AddSingleton&lt;ITweakCatalog, LegacyTweakCatalogAdapter&gt;();
/// services.AddSingleton&lt;IJobTweakGate, TuneJobTweakGate&gt;();
/// </code>
///
/// Not registered by this class — that would couple the shell to the Tune module.
/// </summary>
public sealed class TuneJobTweakGate : IJobTweakGate
{
    private readonly ITweakCatalog _catalog;
    private readonly ITweakTierPolicy _tierPolicy;

    public TuneJobTweakGate(ITweakCatalog catalog, ITweakTierPolicy? tierPolicy = null)
    {
        _catalog = catalog;
        // With no policy supplied, Tune's own tiering applies.
        _tierPolicy = tierPolicy ?? new TweakTierPolicy();
    }

    /// <summary>True when the tweak is known and Tune's tier policy withholds it under the status.</summary>
    public bool IsLocked(string tweakId, LicenseStatus status)
    {
        var tweak = _catalog.Find(tweakId);
        // A tweak the catalog does not find reads as not locked, so this gate never blocks ids
        // outside the catalog.
        return tweak is not null && !_tierPolicy.IsUnlocked(tweak, status);
    }
}
