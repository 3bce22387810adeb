/*
 * Hosts the monitor feature as a suite module. InitializeAsync builds the view model from a new
 * latency benchmark, a scheduling latency monitor, an unavailable frame-time provider and the
 * injected services. CreateEntryView wraps that view model in a view. Initialization failures are
 * logged and leave IsAvailable false instead of throwing, so CreateEntryView must only follow a
 * successful InitializeAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DravoLix.Core.Licensing;
using DravoLix.Core.Measurement;
using DravoLix.Core.Modules;
using DravoLix.Core.Platform;
using DravoLix.Modules.Monitor.FrameTime;
using DravoLix.Modules.Monitor.LatencyBenchmark;
using DravoLix.Modules.Monitor.SchedulingLatency;
using DravoLix.Modules.Monitor.Views;

namespace DravoLix.Modules.Monitor;

public sealed class MonitorModule : ISuiteModule
{
    private readonly ILog _log;
    private readonly ITelemetryService _telemetry;
    private readonly IFrameCaptureRequester _frameCaptureRequester;
    private readonly ILicenseService _license;
    private readonly IMonitorMeasurementHistoryStore _historyStore;
    private MonitorViewModel? _viewModel;

    public MonitorModule(ILog log, ITelemetryService telemetry, IFrameCaptureRequester frameCaptureRequester,
        ILicenseService license, IMonitorMeasurementHistoryStore historyStore)
    {
        _log = log;
        _telemetry = telemetry;
        _frameCaptureRequester = frameCaptureRequester;
        _license = license;
        _historyStore = historyStore;
    }

    public string Id => "monitor";
    public string DisplayName => "Tier1Monitor";
    public LicenseTier RequiredTier => LicenseTier.Free;
    public bool RequiresElevationForApply => false;
    /// <summary>
    /// Set only by InitializeAsync, and false until it runs.
    /// </summary>
    public bool IsAvailable { get; private set; }

    public Task InitializeAsync(CancellationToken ct = default)
    {
        try
        {
            // Written as LatencyBenchmark.LatencyBenchmark because the bare name resolves to the
            // namespace of the same name.
            var benchmark = new LatencyBenchmark.LatencyBenchmark();
            var dpc = new DpcLatencyMonitor();
            var frame = new UnavailableFrameTimeProvider();
            _viewModel = new MonitorViewModel(benchmark, dpc, frame, _log, _telemetry, _frameCaptureRequester, _license, _historyStore);
            _log.Line("monitor: initialized");
            IsAvailable = true;
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, and the exception is swallowed.
            _log.Line("monitor: initialization failed: " + ex.Message);
            IsAvailable = false;
        }
        // All work runs synchronously, so an already completed task is returned, and ct is not
        // observed.
        return Task.CompletedTask;
    }

    public object CreateEntryView()
    {
        if (!IsAvailable || _viewModel is null)
            throw new InvalidOperationException("MonitorModule.CreateEntryView called before a successful InitializeAsync.");
        return new MonitorView(_viewModel);
    }
}
