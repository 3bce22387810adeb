using System.Diagnostics;
using System.IO;
using DravoLix.Core.Broker;
using DravoLix.Core.Efficacy;
using DravoLix.Core.Jobs;

namespace DravoLix.Shell.Services;

/// <summary>
/// <see cref="IContaminationAwareMetricSource"/> that measures a running game's 99th-percentile
/// frame time through <see cref="IBrokerClient.CaptureFrameTimesAsync"/>.
/// </summary>
/// <remarks>
/// <para>
/// Each capture lasts 63 seconds and is expected to return 12 per-window p99 frame times.
/// <see cref="SampleAsync"/> hands the cached window readings out one at a time and asks the
/// broker for the next capture only when a new group of 12 samples starts. Missing windows
/// are reported as <see cref="EfficacySample.Unavailable"/>.
/// </para>
/// <para>
/// A present-mode change within a capture or between captures, or fewer than 20 frames per
/// window on average, is recorded as a contamination reason for the run.
/// </para>
/// </remarks>
public sealed class BrokeredFrameTimeSource : IContaminationAwareMetricSource
{
    /// <summary>
    /// The 63-second length is passed to the broker as is; only the 12-window count is checked
    /// against the reply.
    /// </summary>
    private const int SecondsPerCapture = 63;
    private const int WindowsPerCapture = 12;
    // Average frames per window below which the game is treated as paused or minimized.
    private const int MinFramesPerWindow = 20;

    private readonly IBrokerClient _broker;
    private readonly string _processName;
    private readonly TimeProvider _time;
    private string? _priorCapturePresentMode;
    private int _callIndex;
    private readonly List<string> _contaminationReasons = new();

    /// <summary>The cached window p99-frame-time samples of the capture being walked.</summary>
    private List<EfficacySample> _currentCaptureSamples = new();

    public BrokeredFrameTimeSource(IBrokerClient broker, string processName, TimeProvider? time = null)
    {
        _broker = broker ?? throw new ArgumentNullException(nameof(broker));
        if (string.IsNullOrWhiteSpace(processName))
        {
            throw new ArgumentException("processName must be non-empty.", nameof(processName));
        }
        _processName = processName;
        _time = time ?? TimeProvider.System;
    }

    public EfficacyMetricDescriptor Descriptor { get; } =
        new(Id: "frame-time-p99-ms", MetricName: "Frame time (99th percentile)", Unit: "ms",
            LowerIsBetter: true);

    /// <summary>
    /// Needs both the service and a running process with that name, so the source reports
    /// unavailable while the game is closed even if the broker is up.
    /// </summary>
    public bool IsAvailable => _broker.IsAvailable && IsProcessRunning();

    public string? UnavailableReason =>
        IsAvailable ? null
        : _broker.IsAvailable ? $"{_processName} isn't running right now."
        : "Frame-time measurement needs the DravoLix service, which isn't running.";

    /// <summary>
    /// Clears all per-run state so that window indexing, present-mode comparison and contamination
    /// reasons from an earlier run don't carry into this one.
    /// </summary>
    public Task StartAsync(CancellationToken ct = default)
    {
        _callIndex = 0;
        _currentCaptureSamples = new();
        _contaminationReasons.Clear();
        _priorCapturePresentMode = null;
        return Task.CompletedTask;
    }

    public async Task<EfficacySample> SampleAsync(CancellationToken ct = default)
    {
        // Calls 0, 12, 24, … start a new capture, and every other call reads the cache. For
        // example, call 13 returns window 1 of the second capture.
        var indexInCapture = _callIndex % WindowsPerCapture;
        if (indexInCapture == 0)
        {
            _currentCaptureSamples = await CaptureAsync(ct).ConfigureAwait(false);
        }
        _callIndex++;
        // A capture with fewer than 12 windows pads the rest of its group with Unavailable
        // samples. A failed capture already supplies 12.
        return indexInCapture < _currentCaptureSamples.Count
            ? _currentCaptureSamples[indexInCapture]
            : EfficacySample.Unavailable(
                "The capture produced fewer than 12 five-second windows.", _time.GetUtcNow());
    }

    public Task StopAsync(CancellationToken ct = default) => Task.CompletedTask;

    public RunContamination Contamination => RunContamination.From(_contaminationReasons);

    /// <summary>
    /// Process lookup uses the name without extension, so "game.exe" and "game" match the same
    /// process.
    /// </summary>
    private bool IsProcessRunning() =>
        Process.GetProcessesByName(Path.GetFileNameWithoutExtension(_processName)).Length > 0;

    /// <summary>
    /// One capture round trip through the broker, mapped into the cached window
    /// <see cref="EfficacySample"/> list.
    /// </summary>
    private async Task<List<EfficacySample>> CaptureAsync(CancellationToken ct)
    {
        var reply = await _broker.CaptureFrameTimesAsync(_processName, SecondsPerCapture, ct)
            .ConfigureAwait(false);
        // Taken after the capture returns, so every window of one capture shares one timestamp.
        var observedAt = _time.GetUtcNow();

        if (!reply.Ok || reply.CaptureUnavailableReason != null)
        {
            // The broker could not capture at all — every window of this capture is
            // Unavailable with the broker's own wording.
            var reason = reply.CaptureUnavailableReason ?? reply.Error ?? "Frame-time capture failed.";
            return Enumerable.Repeat(EfficacySample.Unavailable(reason, observedAt), WindowsPerCapture)
                .ToList();
        }

        var windows = reply.WindowP99FrameTimeMs ?? Array.Empty<double>();
        var frames = reply.Frames ?? 0;
        // For example, 1200 frames over 12 windows gives 100 per window. No windows gives 0, which
        // counts as paused.
        var framesPerWindow = windows.Length > 0 ? (double)frames / windows.Length : 0;

        if (reply.PresentModeChanged == true)
        {
            _contaminationReasons.Add("The game switched between fullscreen and windowed during the test.");
        }
        if (framesPerWindow < MinFramesPerWindow)
        {
            _contaminationReasons.Add("The game was paused or minimized during part of the test.");
        }
        // Skipped on the first capture and whenever either side lacks a present mode. A null mode
        // here also clears the prior one, so the next capture isn't compared.
        if (_priorCapturePresentMode != null && reply.PresentMode != null &&
            !string.Equals(_priorCapturePresentMode, reply.PresentMode, StringComparison.Ordinal))
        {
            _contaminationReasons.Add("The game switched between fullscreen and windowed during the test.");
        }
        _priorCapturePresentMode = reply.PresentMode;

        // Each window's p99 frame time becomes one sample.
        return windows
            .Select(w => EfficacySample.Measured(w, observedAt))
            .ToList();
    }
}

/// <summary>
/// Builds <see cref="BrokeredFrameTimeSource"/>s bound to this machine's
/// <see cref="IBrokerClient"/>.
/// </summary>
public sealed class BrokeredFrameTimeSourceFactory : IFrameTimeMetricSourceFactory
{
    private readonly IBrokerClient _broker;

    public BrokeredFrameTimeSourceFactory(IBrokerClient broker)
    {
        _broker = broker ?? throw new ArgumentNullException(nameof(broker));
    }

    public bool IsAvailable => _broker.IsAvailable;

    public IContaminationAwareMetricSource Create(string processName) =>
        new BrokeredFrameTimeSource(_broker, processName);
}
