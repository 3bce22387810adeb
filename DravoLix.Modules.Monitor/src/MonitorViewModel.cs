using System.Collections.ObjectModel;
using System.IO;
using System.Diagnostics;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DravoLix.Core.GameLayer;
using DravoLix.Core.Licensing;
using DravoLix.Core.Measurement;
using DravoLix.Core.Platform;
using DravoLix.Modules.Monitor.LatencyBenchmark;
using DravoLix.Modules.Monitor.SchedulingLatency;
using DravoLix.Modules.Monitor.FrameTime;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace DravoLix.Modules.Monitor;

/// <summary>
/// Drives the Monitor module's latency reader.
///
/// The status readouts poll the benchmark/monitor's stats via a DispatcherTimer at a fixed rate.
/// </summary>
public sealed partial class MonitorViewModel : ObservableObject, IDisposable
{
    private const string NotRunYet = "Not run yet.";
    private const string NotRunning = "Not running.";

    private readonly LatencyBenchmark.LatencyBenchmark _benchmark;
    private readonly DpcLatencyMonitor _dpcMonitor;
    private readonly IFrameTimeProvider _frameTimeProvider;
    private readonly ILog _log;
    private readonly ITelemetryService _telemetry;
    private readonly DravoLix.Core.Measurement.IFrameCaptureRequester _frameCaptureRequester;
    private readonly ILicenseService _license;
    private readonly IMonitorMeasurementHistoryStore _historyStore;
    private readonly System.Windows.Threading.DispatcherTimer _pollTimer;
    private LatencyBenchmarkStats? _lastCompletedBenchmark;
    private SchedulingLatencySnapshot? _lastCompletedSchedulingSnapshot;

    public MonitorViewModel(LatencyBenchmark.LatencyBenchmark benchmark,
        DpcLatencyMonitor dpcMonitor,
        IFrameTimeProvider frameTimeProvider,
        ILog log,
        ITelemetryService telemetry,
        IFrameCaptureRequester frameCaptureRequester,
        ILicenseService license,
        IMonitorMeasurementHistoryStore historyStore)
    {
        _benchmark = benchmark;
        _dpcMonitor = dpcMonitor;
        _frameTimeProvider = frameTimeProvider;
        _log = log;
        _telemetry = telemetry;
        _frameCaptureRequester = frameCaptureRequester;
        _license = license;
        _historyStore = historyStore;

        // The frame-time text is read once here; the poll timer never updates it.
        FrameTimeStatusText = FrameTimeReadingText(_frameTimeProvider.GetReading(null));
        // Called before the timer starts so the kernel DPC text isn't empty until the first tick.
        RefreshKernelDpcStatus();
        RefreshRunningGames();

        // The tick runs on the dispatcher thread at Background priority, twice a second (500 ms),
        // so the bound properties set in RefreshLiveReadouts are always changed from the UI
        // thread. The module is initialized on a pool thread, so the UI dispatcher is named.
        _pollTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background,
            Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher) { Interval = TimeSpan.FromMilliseconds(500) };
        _pollTimer.Tick += (_, _) => RefreshLiveReadouts();
        _pollTimer.Start();
    }

    /// <summary>
    /// Read again on every access, so a licence change takes effect on the next check without
    /// refreshing anything.
    /// </summary>
    public bool IsPro => _license.CurrentStatus.HasRecurringPro();

    /// <summary>
    /// Display names (<see cref="KnownGame.DisplayName"/>) of every game in <see cref="KnownGames.All"/>
    /// whose executable is currently running (<c>Process.GetProcessesByName</c> against each
    /// <see cref="KnownGame.ExeNames"/> entry's filename stem). Refreshed on demand by
    /// <see cref="RefreshRunningGamesCommand"/> rather than by a background timer.
    /// </summary>
    public ObservableCollection<string> RunningKnownGames { get; } = new();

    /// <summary>Tracks the current <see cref="SelectedGame"/> across refreshes, so choosing something manually isn't undone by the next refresh unless it's no longer running.</summary>
    [ObservableProperty] private string? selectedGame;
    [ObservableProperty] private bool isMeasuringGame;
    /// <summary>Default text for <see cref="GameMeasurementSummaryText"/>; also the idle message.</summary>
    private const string NoGameSelectedMessage = "Start a game, then choose it here to measure.";
    [ObservableProperty] private string gameMeasurementSummaryText = NoGameSelectedMessage;

    /// <summary>Saved runs for a measured game (Pro only).</summary>
    public ObservableCollection<MonitorHistoryEntryViewModel> MeasurementHistory { get; } = new();

    [RelayCommand]
    private void RefreshRunningGames()
    {
        // Each exe name is reduced to its filename stem, since process names carry no extension;
        // for example "game.exe" is looked up as "game". A game counts as running if any of its
        // spellings has a process.
        var running = KnownGames.All
            .Where(g => g.ExeNames.Any(exe => Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)).Length > 0))
            .Select(g => g.DisplayName)
            .ToList();

        RunningKnownGames.Clear();
        foreach (var name in running)
        {
            RunningKnownGames.Add(name);
        }

        // A manual choice survives a refresh while that game still runs. Otherwise the selection
        // moves to the first running game, or to null when none is running.
        if (SelectedGame is not null && !running.Contains(SelectedGame))
        {
            SelectedGame = running.FirstOrDefault();
        }
        else if (SelectedGame is null)
        {
            SelectedGame = running.FirstOrDefault();
        }
    }

    [RelayCommand]
    private async Task MeasureGameAsync()
    {
        // Blocks re-entry while a 60-second capture is still awaited.
        if (IsMeasuringGame)
        {
            return;
        }
        if (SelectedGame is not { } label)
        {
            GameMeasurementSummaryText = NoGameSelectedMessage;
            return;
        }

        // KnownGames.All groups several exe-name spellings per game; the capture matches on one
        // executable name at a time, so the first spelling is used.
        var game = KnownGames.All.FirstOrDefault(g => g.DisplayName == label);
        // With no known game or no exe name, the method returns without changing the summary text.
        var processName = game?.ExeNames.FirstOrDefault();
        if (processName is null)
        {
            return;
        }
        // Checked before the flag is set, so an unavailable service never leaves the view showing
        // a measurement in progress.
        if (!_frameCaptureRequester.IsAvailable)
        {
            GameMeasurementSummaryText = "Frame-time measurement needs the DravoLix service, which isn't running.";
            return;
        }

        IsMeasuringGame = true;
        // The 60 here must match the duration passed to CaptureAsync below.
        GameMeasurementSummaryText = $"Measuring {label} for 60 seconds…";
        _telemetry.Track("monitor_capture_started");
        try
        {
            // ConfigureAwait(true) brings the continuation back to the UI thread, which the bound
            // text, the flag and MeasurementHistory need.
            var summary = await _frameCaptureRequester.CaptureAsync(processName, 60).ConfigureAwait(true);
            if (!summary.IsAvailable)
            {
                GameMeasurementSummaryText = $"Could not measure {label}: {summary.UnavailableReason}";
                _telemetry.Track("monitor_capture_result", new
                {
                    ok = false,
                    summary.UnavailableReason
                });
            }
            else
            {
                GameMeasurementSummaryText =
                    $"{label}: {summary.AverageFps:F0} FPS average, {summary.OnePercentLowFps:F0} FPS 1% low " +
                    $"(P99 frame time {summary.P99FrameTimeMs:F1} ms). Measured on this PC, on {DateTime.Now:d}.";
                _telemetry.Track("monitor_capture_result", new { ok = true });

                // History is kept only for Pro users, and only for a game found in KnownGames.All,
                // because its Id is the store key.
                if (game is not null && IsPro)
                {
                    var record = MonitorMeasurementRecord.From(summary, DateTimeOffset.UtcNow);
                    await _historyStore.AppendAsync(game.Id, record).ConfigureAwait(true);
                    // Reloaded after the append so the new run appears with its comparison against
                    // the previous one.
                    await LoadHistoryAsync(game.Id).ConfigureAwait(true);
                }
            }
        }
        finally
        {
            // Resetting in finally means a capture that throws still clears the flag; otherwise
            // the guard at the top would block every later measurement.
            IsMeasuringGame = false;
        }
    }

    private async Task LoadHistoryAsync(string gameId)
    {
        var records = await _historyStore.LoadAsync(gameId).ConfigureAwait(true);
        // Cleared before refilling, so the list only ever shows one game's runs, the one loaded
        // last.
        MeasurementHistory.Clear();
        MonitorMeasurementRecord? previous = null;
        // Ordered oldest first so each entry is compared with the run just before it; the first
        // entry gets no previous run.
        foreach (var record in records.OrderBy(r => r.CapturedAtUtc))
        {
            MeasurementHistory.Add(MonitorHistoryEntryViewModel.From(record, previous));
            previous = record;
        }
    }

    /// <summary>Loads saved runs for the game shown in the result row, if there is one and Pro is unlocked.</summary>
    [RelayCommand]
    private async Task ShowHistoryAsync(string? gameLabel)
    {
        if (!IsPro || gameLabel is null)
        {
            return;
        }

        var game = KnownGames.All.FirstOrDefault(g => g.DisplayName == gameLabel);
        if (game is not null)
        {
            await LoadHistoryAsync(game.Id).ConfigureAwait(true);
        }
    }

    [RelayCommand]
    private void StartBenchmark()
    {
        if (IsBenchmarkRunning)
        {
            return;
        }

        _benchmark.Start(1.0);
        IsBenchmarkRunning = true;
        BenchmarkSummary = "Running…";
        _log.Line("monitor: latency benchmark started");
        _telemetry.Track("monitor_benchmark_started");
    }

    [RelayCommand]
    private void StopBenchmark()
    {
        if (!IsBenchmarkRunning)
        {
            return;
        }

        _benchmark.Stop();
        IsBenchmarkRunning = false;
        // The stats are read after Stop so the final summary covers every sample taken, and this
        // snapshot stays on screen once polling skips the stopped benchmark. The run before it is
        // the "before" of the comparison line.
        var previousBenchmark = _lastCompletedBenchmark;
        _lastCompletedBenchmark = _benchmark.GetStats();
        BenchmarkSummary = SummarizeBenchmark(_lastCompletedBenchmark)
            + ImpactLine(MonitorImpactFactory.FromLatencyBenchmark(previousBenchmark, _lastCompletedBenchmark));
        _log.Line($"monitor: latency benchmark stopped ({_lastCompletedBenchmark.SampleCount} samples, mean overshoot {_lastCompletedBenchmark.MeanOvershootUs:F1} µs)");
        _telemetry.Track("monitor_benchmark_stopped", new { _lastCompletedBenchmark.SampleCount });
    }

    [ObservableProperty] private bool isBenchmarkRunning;
    [ObservableProperty] private string benchmarkSummary = NotRunYet;

    [RelayCommand]
    private void StartMonitor()
    {
        if (IsMonitorRunning)
        {
            return;
        }

        _dpcMonitor.Start(DpcLatencyMonitor.DefaultIntervalMs);
        IsMonitorRunning = true;
        SchedulingProxySummary = "Running…";
        _log.Line("monitor: scheduling-latency monitor started");
        _telemetry.Track("monitor_dpc_monitor_started");
    }

    [RelayCommand]
    private void StopMonitor()
    {
        if (!IsMonitorRunning)
        {
            return;
        }

        _dpcMonitor.Stop();
        IsMonitorRunning = false;
        // The final snapshot is taken after Stop, so the last summary covers the whole run.
        var previousSnapshot = _lastCompletedSchedulingSnapshot;
        _lastCompletedSchedulingSnapshot = _dpcMonitor.GetSnapshot();
        SchedulingProxySummary = SummarizeBenchmark(_lastCompletedSchedulingSnapshot.SchedulingProxy)
            + ImpactLine(MonitorImpactFactory.FromSchedulingLatency(previousSnapshot, _lastCompletedSchedulingSnapshot));
        _log.Line("monitor: scheduling-latency monitor stopped");
        _telemetry.Track("monitor_dpc_monitor_stopped");
    }

    [ObservableProperty] private bool isMonitorRunning;
    [ObservableProperty] private string schedulingProxySummary = NotRunning;
    [ObservableProperty] private string kernelDpcStatusText = string.Empty;
    [ObservableProperty] private string frameTimeStatusText = string.Empty;

    /// <summary>Refreshes the live status readouts from the benchmark/monitor instances' stats,
    /// once per <see cref="_pollTimer"/> tick. A stopped instance isn't refreshed, so the last
    /// completed summary stays on screen.</summary>
    private void RefreshLiveReadouts()
    {
        // Only running instances are polled, so a stopped one keeps its final summary.
        if (IsBenchmarkRunning)
        {
            BenchmarkSummary = SummarizeBenchmark(_benchmark.GetStats());
        }

        if (IsMonitorRunning)
        {
            SchedulingProxySummary = SummarizeBenchmark(_dpcMonitor.GetSnapshot().SchedulingProxy);
        }

        // The kernel capture detail is refreshed on every tick, whether or not the monitor is
        // running.
        RefreshKernelDpcStatus();
    }

    private void RefreshKernelDpcStatus()
    {
        KernelDpcStatusText = _dpcMonitor.GetSnapshot().KernelCapture.Detail;
    }

    private static string SummarizeBenchmark(LatencyBenchmarkStats stats)
    {
        // With no samples the text falls back to "Not run yet.", even when it is summarising the
        // scheduling monitor.
        if (!stats.HasData)
        {
            return NotRunYet;
        }

        return $"Mean overshoot {stats.MeanOvershootUs:F1} µs (σ {stats.StdDevUs:F1}, " +
            $"min {stats.MinOvershootUs:F1}, max {stats.MaxOvershootUs:F1}) — " +
            $"~{stats.InterruptHz:F0} Hz interrupt rate, {stats.SampleCount} samples";
    }

    /// <summary>The comparison with the previous completed run on a line of its own; empty without one.</summary>
    private static string ImpactLine(DravoLix.Core.TweakEngine.TweakImpact? impact)
        => impact?.Summary is { } summary ? Environment.NewLine + summary : string.Empty;

    private static string FrameTimeReadingText(FrameTimeReading reading)
        => reading.IsAvailable
            ? $"{reading.FpsValue:F0} FPS ({reading.FrameTimeMs:F2} ms)"
            : reading.UnavailableReason ?? "Not available.";

    public void Dispose()
    {
        // The timer is stopped before the instances are disposed, so no later tick reads stats
        // from a disposed benchmark or monitor.
        _pollTimer.Stop();
        _benchmark.Dispose();
        _dpcMonitor.Dispose();
    }
}

/// <summary>
/// Immutable snapshot of a completed measurement for the history panel.
/// Carries the display deltas so the view stays binding-only.
/// </summary>
public sealed record MonitorHistoryEntryViewModel(
    DateTimeOffset CapturedAtUtc,
    double AverageFps,
    double OnePercentLowFps,
    string? DeltaText)
{
    /// <summary>
    /// Builds a history row. Previous is the run just before this one, or null for the first
    /// run, which leaves DeltaText null.
    /// </summary>
    public static MonitorHistoryEntryViewModel From(MonitorMeasurementRecord record, MonitorMeasurementRecord? previous)
    {
        string? delta = null;
        if (previous is not null)
        {
            // Only the 1% low is compared. For example, 120.0 now against 112.0 before gives
            // 8, shown as "+8 FPS 1% low vs previous run".
            var low = record.OnePercentLowFps - previous.OnePercentLowFps;
            // Zero also gets "+"; a negative value carries its own minus sign from formatting.
            var sign = low >= 0 ? "+" : string.Empty;
            delta = $"{sign}{low:F0} FPS 1% low vs previous run";
        }

        return new MonitorHistoryEntryViewModel(record.CapturedAtUtc, record.AverageFps, record.OnePercentLowFps, delta);
    }
}
