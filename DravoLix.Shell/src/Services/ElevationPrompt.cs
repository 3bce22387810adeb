using System.Windows;
using DravoLix.Core.Platform;

namespace DravoLix.Shell.Services;

/// <summary>
/// Restarts DravoLix as administrator through <see cref="IElevationRelauncher"/>. Once the
/// elevated instance has started, this one shuts down; otherwise the result's Detail tells the
/// caller why it keeps running.
/// </summary>
public sealed class ElevationPrompt : IElevationPrompt
{
    private readonly IElevationRelauncher _relauncher;
    private readonly ITelemetryService _telemetry;
    private readonly ILog _log;

    public ElevationPrompt(IElevationRelauncher relauncher, ITelemetryService telemetry, ILog log)
    {
        _relauncher = relauncher ?? throw new ArgumentNullException(nameof(relauncher));
        _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public bool IsElevated => _relauncher.IsElevated;

    public RelaunchResult RestartElevated(string source)
    {
        var result = _relauncher.RelaunchElevated();
        _telemetry.Track("elevation_restart", new { source, outcome = result.Outcome.ToString() });
        if (result.ShouldExit)
        {
            _log.Line($"[elevation] elevated restart from {source}; this instance exits");
            // Queued, so the caller finishes its handler before the app shuts down.
            Application.Current?.Dispatcher.BeginInvoke(() => Application.Current.Shutdown());
        }

        return result;
    }
}
