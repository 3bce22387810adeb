using DravoLix.Core.Diagnostics;
using DravoLix.Core.Efficacy;
using DravoLix.Core.Jobs;
using DravoLix.Core.Licensing;
using DravoLix.Core.Platform;
using DravoLix.Core.TweakEngine;

namespace DravoLix.Tests.Jobs;

internal sealed class RecordingTelemetry : ITelemetryService
{
    /// <summary>
    /// Each Track call is stored as name plus the raw properties object, so tests can search by
    /// name and inspect the properties' text.
    /// </summary>
    public List<(string Name, object? Properties)> Events { get; } = new();
    public string AnonId => "test";
    public void Track(string eventName, object? properties = null) => Events.Add((eventName, properties));
}

/// <summary>
/// The Applied flag is the tweak's whole state: ApplyAsync and RevertAsync set it, and DetectAsync
/// reports it.
/// </summary>
internal sealed class FakeTweak(string id, bool applied = false) : IApplicableTweak
{
    public bool Applied { get; private set; } = applied;
    public string Id => id;
    public string Name => id;
    public TweakCategory Category => TweakCategory.Windows;
    public TweakRisk Risk => TweakRisk.Safe;
    public string Explanation => string.Empty;
    public string ArticleUrl => string.Empty;
    public TweakImpact? LastMeasuredImpact => null;

    public Task<TweakDetectionResult> DetectAsync(CancellationToken ct = default) =>
        Task.FromResult(new TweakDetectionResult(Applied ? TweakState.Applied : TweakState.NotApplied, "", DateTimeOffset.UtcNow));

    public Task<TweakApplyResult> ApplyAsync(CancellationToken ct = default)
    {
        Applied = true;
        return Task.FromResult(new TweakApplyResult(true, "applied"));
    }

    public Task<TweakApplyResult> RevertAsync(CancellationToken ct = default)
    {
        Applied = false;
        return Task.FromResult(new TweakApplyResult(true, "reverted"));
    }
}

// Commit false makes every batch fail.
internal sealed class FakeEngine : ITweakEngine
{
    /// <summary>
    /// Only committed batches are stored, keyed by the transaction id handed back, so
    /// RevertTransactionAsync can find the tweaks to undo.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<IApplicableTweak>> _applied = new();
    public bool Commit { get; set; } = true;
    public List<string> Reverted { get; } = new();
    public IReadOnlyList<ITweakTransaction> History => Array.Empty<ITweakTransaction>();

    public async Task<ITweakTransaction> ApplyAsync(IReadOnlyList<IApplicableTweak> tweaks, CancellationToken ct = default)
    {
        // Ids count committed batches only: the first commit is "tx1", and a batch made with
        // Commit false reuses the next free id without storing it.
        var id = "tx" + (_applied.Count + 1);
        if (Commit)
        {
            foreach (var tweak in tweaks)
                await tweak.ApplyAsync(ct);
            _applied[id] = tweaks;
        }

        // The returned transaction's IsCommitted mirrors Commit. When it is false, no tweak was
        // touched.
        return new Transaction(id, tweaks.Select(t => t.Id).ToList(), Commit);
    }

    public async Task<TweakApplyResult> RevertTransactionAsync(string transactionId, CancellationToken ct = default)
    {
        Reverted.Add(transactionId);
        // The dictionary indexer throws KeyNotFoundException for an id that was never committed.
        foreach (var tweak in _applied[transactionId])
            await tweak.RevertAsync(ct);
        return new TweakApplyResult(true, "reverted");
    }

    public Task<TweakApplyResult> RevertAllAsync(CancellationToken ct = default) => throw new NotSupportedException();

    private sealed record Transaction(string Id, IReadOnlyList<string> TweakIds, bool IsCommitted) : ITweakTransaction
    {
        public DateTimeOffset StartedAtUtc => DateTimeOffset.UtcNow;
        public Task<TweakApplyResult> RevertAllAsync(CancellationToken ct = default) => throw new NotSupportedException();
    }
}

internal sealed class FakeEventLog(Dictionary<string, EventEvidence[]> byProvider) : IEventLogSource
{
    public IReadOnlyList<EventEvidence> Query(string log, string xpath, int maxEvents) =>
        byProvider.FirstOrDefault(kv => xpath.Contains($"@Name='{kv.Key}'")).Value ?? Array.Empty<EventEvidence>();
}

internal sealed class FakeDpcProbe(DpcProbeVerdict verdict) : IDpcLatencyProbe
{
    /// <summary>
    /// Always returns the verdict given to the constructor, whatever the duration.
    /// </summary>
    public Task<DpcProbeResult> SampleAsync(TimeSpan duration, CancellationToken ct = default) =>
        Task.FromResult(new DpcProbeResult(verdict, 1500));
}

/// <summary>
/// The read delegate is called on every sample, so values follow live test state such as a tweak's
/// Applied flag.
/// </summary>
internal sealed class FakeMetricSource(Func<double> read, bool lowerIsBetter = true) : IContaminationAwareMetricSource, IInputLagMetricSource
{
    private int _reads;
    public EfficacyMetricDescriptor Descriptor { get; } = new("test-metric", "Test metric", "ms", lowerIsBetter);
    public bool IsAvailable { get; set; } = true;
    public string? UnavailableReason => IsAvailable ? null : "unavailable in test";
    public RunContamination Contamination { get; set; } = RunContamination.Clean;
    /// <summary>
    /// Set by StopAsync, letting tests check that the runner closed the source.
    /// </summary>
    public bool Stopped { get; private set; }
    public Task StartAsync(CancellationToken ct = default) => Task.CompletedTask;

    public Task<EfficacySample> SampleAsync(CancellationToken ct = default)
    {
        // Readings alternate +0.2 and -0.2 so each sample set has a nonzero spread for the
        // statistics.
        double jitter = _reads++ % 2 == 0 ? 0.2 : -0.2;
        return Task.FromResult(EfficacySample.Measured(read() + jitter, DateTimeOffset.UtcNow));
    }

    public Task StopAsync(CancellationToken ct = default)
    {
        Stopped = true;
        return Task.CompletedTask;
    }
}

/// <summary>
/// Hands back the one shared source for any process name.
/// </summary>
internal sealed class FakeFrameTimeFactory(IContaminationAwareMetricSource source) : IFrameTimeMetricSourceFactory
{
    public bool IsAvailable => true;
    public IContaminationAwareMetricSource Create(string processName) => source;
}

internal sealed class NoLockGate : IJobTweakGate
{
    /// <summary>
    /// Nothing is ever locked, whatever the licence status.
    /// </summary>
    public bool IsLocked(string tweakId, LicenseStatus status) => false;
}

