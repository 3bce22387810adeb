using DravoLix.Core.Licensing;
using DravoLix.Core.Modules;
using DravoLix.Core.Platform;
using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune;

/// <summary>
/// Suite module for the tweak catalogs. The shell builds the full catalog from this module's
/// LatencyTweakCatalog, WindowsTweakCatalog, NetworkTweakCatalog, StorageMemoryTweakCatalog and
/// DetectOnlyTweakCatalog and shows it on its Tweaks page; the module itself needs no elevation to
/// start, and locks individual tweaks by tier (see <c>TweakTierPolicy</c>) rather than as a whole.
/// </summary>
public sealed class TuneModule : ISuiteModule
{
    private readonly ITweakCatalog _catalog;
    private readonly IAppPaths _appPaths;
    private readonly ILog _log;

    public TuneModule(ITweakCatalog catalog, IAppPaths appPaths, ILog log)
    {
        _catalog = catalog;
        _appPaths = appPaths;
        _log = log;
    }

    public string Id => "tune";
    public string DisplayName => "Tier1Tune";
    public LicenseTier RequiredTier => LicenseTier.Free;
    public bool RequiresElevationForApply => true;
    public bool IsAvailable { get; private set; }

    /// <summary>
    /// Available once the catalog holds tweaks. Failure is logged and left in IsAvailable, never
    /// thrown.
    /// </summary>
    public Task InitializeAsync(CancellationToken ct = default)
    {
        try
        {
            _appPaths.GetModuleDataDirectory(Id);
            int count = _catalog.All.Count;
            IsAvailable = count > 0;
            _log.Line($"tune: initialized with {count} tweak(s)");
        }
        catch (Exception ex)
        {
            _log.Line("tune: initialization failed: " + ex.Message);
            IsAvailable = false;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// This library has no WPF views: the tweaks are listed, detected, applied and reverted on the
    /// shell's Tweaks page, so the tile shows what the catalog holds and points there.
    /// </summary>
    public object CreateEntryView()
    {
        if (!IsAvailable)
            throw new InvalidOperationException("TuneModule.CreateEntryView called before a successful InitializeAsync.");

        IReadOnlyList<ITweak> tweaks = _catalog.All;
        int applicable = tweaks.Count(t => t is IApplicableTweak);
        return $"{tweaks.Count} tweaks ({applicable} that can be applied and reverted, {tweaks.Count - applicable} " +
               "that report only). Open the Tweaks page to check and change them.";
    }
}
