using DravoLix.Core.Checkup;
using DravoLix.Core.Measurement;
using DravoLix.Core.Platform;
using DravoLix.Core.TweakEngine;

namespace DravoLix.Tests.Checkup;

internal sealed class FakeTweak(string id, TweakState state, TweakRisk risk = TweakRisk.Safe,
    TweakCategory category = TweakCategory.Windows) : IApplicableTweak, IElevationAwareTweak
{
    public string Id => id;
    public string Name => id;
    public TweakCategory Category => category;
    public TweakRisk Risk => risk;
    public string Explanation => string.Empty;
    public string ArticleUrl => string.Empty;
    public TweakImpact? LastMeasuredImpact => null;
    public bool RequiresElevation => false;

    public Task<TweakDetectionResult> DetectAsync(CancellationToken ct = default) =>
        state == TweakState.Unknown
            ? throw new InvalidOperationException("probe failed")
            : Task.FromResult(new TweakDetectionResult(state, id + " is " + state + ".", DateTimeOffset.UtcNow));

    public Task<TweakApplyResult> ApplyAsync(CancellationToken ct = default) => throw new NotSupportedException();
    public Task<TweakApplyResult> RevertAsync(CancellationToken ct = default) => throw new NotSupportedException();
}

/// <summary>A detect-only tweak: detection without the apply side.</summary>
internal sealed class FakeReportOnlyTweak(string id, TweakState state) : ITweak
{
    public string Id => id;
    public string Name => id;
    public TweakCategory Category => TweakCategory.SystemFacts;
    public TweakRisk Risk => TweakRisk.Safe;
    public string Explanation => string.Empty;
    public string ArticleUrl => string.Empty;
    public TweakImpact? LastMeasuredImpact => null;
    public Task<TweakDetectionResult> DetectAsync(CancellationToken ct = default) =>
        Task.FromResult(new TweakDetectionResult(state, id + " is " + state + ".", DateTimeOffset.UtcNow));
}

internal sealed class FakeCapture(FrameCaptureSummary summary) : IFrameCaptureRequester
{
    public List<string> Requested { get; } = new();
    public bool IsAvailable => true;
    public event Action? AvailabilityChanged { add { } remove { } }

    public Task<FrameCaptureSummary> CaptureAsync(string processName, int seconds, CancellationToken ct = default)
    {
        Requested.Add(processName);
        return Task.FromResult(summary);
    }
}

internal sealed class MemoryReportStore : ICheckupReportStore
{
    public List<CheckupReport> Saved { get; } = new();
    public CheckupReport? Load() => Saved.LastOrDefault();
    public void Save(CheckupReport report) => Saved.Add(report);
}

/// <summary>
/// Answers each POST with the next queued response (or throws it when it is an exception) and
/// records what was sent.
/// </summary>
internal sealed class FakeTransport(params object[] replies) : IHttpTransport
{
    private readonly Queue<object> _replies = new(replies);
    public List<(string Url, string Body)> Posts { get; } = new();

    public Task<HttpTransportResponse> PostJsonAsync(string url, string json, CancellationToken ct)
    {
        Posts.Add((url, json));
        return _replies.Dequeue() switch
        {
            Exception ex => Task.FromException<HttpTransportResponse>(ex),
            HttpTransportResponse r => Task.FromResult(r),
            var other => throw new InvalidOperationException("bad reply " + other),
        };
    }

    public Task<HttpTransportResponse> GetAsync(string url, CancellationToken ct) => throw new NotSupportedException();

    public static HttpTransportResponse Reply(int status, string body = "") =>
        new() { IsSuccess = status is >= 200 and < 300, StatusCode = status, Body = body };
}

internal static class Captures
{
    public static FrameCaptureSummary Of(double avgFps, double lowFps, double? gpuBusyMs) =>
        new FrameCaptureSummary(
            Frames: (int)(avgFps * 60),
            DurationSeconds: 60,
            AverageFps: avgFps,
            OnePercentLowFps: lowFps,
            P99FrameTimeMs: 1000.0 / lowFps,
            WindowP99FrameTimeMs: Enumerable.Repeat(1000.0 / lowFps, 60).ToArray(),
            PresentMode: "Hardware: Independent Flip",
            PresentModeChanged: false,
            null,
            AverageGpuBusyMs: gpuBusyMs,
            AverageCpuBusyMs: null,
            FpsPerSecond: null);

    public static SystemProfile Profile(int displayHz = 144, int displayMaxHz = 144, int ramGb = 16,
        int ramSticks = 2, string driveType = "SSD") =>
        SystemProfile.Unknown with
        {
            Os = "Windows 11", DisplayHz = displayHz, DisplayMaxHz = displayMaxHz,
            RamGb = ramGb, RamSticks = ramSticks, DriveType = driveType,
        };
}

/// <summary>Commits every batch as one transaction and records what it was handed.</summary>
internal sealed class RecordingEngine : ITweakEngine
{
    public List<IReadOnlyList<string>> Applied { get; } = new();
    public List<string> Reverted { get; } = new();
    public IReadOnlyList<ITweakTransaction> History => [];

    public Task<ITweakTransaction> ApplyAsync(IReadOnlyList<IApplicableTweak> tweaks, CancellationToken ct = default)
    {
        Applied.Add(tweaks.Select(t => t.Id).ToList());
        return Task.FromResult<ITweakTransaction>(new TweakTransaction(
            this, "tx-" + Applied.Count, DateTimeOffset.UtcNow, Applied[^1], isCommitted: true));
    }

    public Task<TweakApplyResult> RevertTransactionAsync(string transactionId, CancellationToken ct = default)
    {
        Reverted.Add(transactionId);
        return Task.FromResult(new TweakApplyResult(true, "reverted"));
    }

    public Task<TweakApplyResult> RevertAllAsync(CancellationToken ct = default) => throw new NotSupportedException();
}
