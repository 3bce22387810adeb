using DravoLix.Core.TweakEngine;
using DravoLix.Modules.Tune.Tweaks.StorageMemory.Support;

namespace DravoLix.Modules.Tune.Tweaks.StorageMemory;

/// <summary>
/// The outcome of one standby-list cleaner tick: the decision taken, whether the list was
/// cleared, and a line describing the result.
/// </summary>
public sealed record StandbyListTickResult(
    StandbyListDecision Decision,
    bool Cleared,
    string Detail);

/// <summary>
/// The standby-list cleaner's configuration: its free-memory and standby-list thresholds in MB
/// and its poll interval in seconds.
/// </summary>
public sealed record StandbyListCleanerSnapshot(
    long FreeMemoryThresholdMb,
    long StandbyListThresholdMb,
    double PollIntervalSeconds);

/// <summary>
/// Reports whether clearing the standby list would help right now: free memory under the
/// policy's floor while the standby cache holds more than its ceiling
/// (<see cref="StandbyListPolicy.Evaluate"/>). Detect-only: this build does not perform the purge
/// (see <see cref="DeferredStandbyListFacade"/>), so it reports the verdict and nothing more.
/// </summary>
public sealed class StandbyListCleanerDetectTweak : StorageMemoryDetectOnlyTweakBase
{
    /// <summary>Stable id for this tweak.</summary>
    public const string TweakId = "storage.standby-list";

    private readonly IMemoryStatusProvider _memory;
    private readonly IStandbyListFacade _standby;

    public StandbyListCleanerDetectTweak(
        IMemoryStatusProvider? memory = null,
        IStandbyListFacade? standby = null)
        : base(
            id: TweakId,
            displayName: "Standby List (Memory Cache)",
            risk: TweakRisk.Safe,
            description: "Reports whether Windows' standby list - memory holding recently used files, " +
                         "kept in case they are needed again - is worth clearing right now. Cached memory " +
                         "is handed back the moment a program asks for it, so on most PCs clearing it does " +
                         "nothing but throw the cache away; 'standby list cleaner' tools only help in the " +
                         "rare case where free memory runs low while the cache stays large. DravoLix checks " +
                         "for exactly that case (below 1 GB free with more than 1 GB cached) and tells you " +
                         "when it happens. This build does not clear the list itself.",
            learnMoreUrl: "https://gaming-guides.example/how-much-ram-do-you-need-for-gaming/")
    {
        _memory = memory ?? Win32MemoryStatusProvider.Instance;
        _standby = standby ?? DeferredStandbyListFacade.Instance;
    }

    protected override Task<TweakDetectionResult> DetectCoreAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        PhysicalMemoryReading? memory = _memory.TryRead();
        var sample = new MemoryPressureSample(
            memory?.TotalBytes, memory?.AvailableBytes, _standby.TryGetStandbyBytes(), DateTimeOffset.UtcNow);
        StandbyListDecision decision = StandbyListPolicy.Default.Evaluate(sample);

        // A missing reading is Unknown; a verdict either way is reported with the policy's own summary.
        TweakState state = decision.Reason switch
        {
            StandbyListReason.AvailableMemoryUnavailable or StandbyListReason.StandbyListSizeUnavailable => TweakState.Unknown,
            StandbyListReason.ThresholdsMet => TweakState.NotApplied,
            _ => TweakState.Applied,
        };
        return Task.FromResult(new TweakDetectionResult(state, decision.Summary, sample.ReadAtUtc));
    }
}
