using DravoLix.Core.Platform;

namespace DravoLix.Core.Timer;

/// <summary>
/// Holds this process's timer resolution request. Apply replaces any earlier request; Restore
/// withdraws it, which gives Windows back its default. The request also ends with the process.
/// </summary>
public sealed class TimerResolutionService
{
    private const double UnitsPerMs = 10_000;   // the API counts in 100 ns

    private readonly ITimerResolutionApi _api;
    private readonly ILog _log;
    private readonly object _gate = new();
    private bool _applied;

    public TimerResolutionService(ITimerResolutionApi api, ILog log)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>Whether a request of this process is in force.</summary>
    public bool IsApplied { get { lock (_gate) return _applied; } }

    public TimerApplyResult Apply(double ms)
    {
        if (!double.IsFinite(ms) || ms <= 0) return new TimerApplyResult(false, 0);
        var desired = (uint)Math.Round(ms * UnitsPerMs);
        lock (_gate)
        {
            int status;
            uint current;
            try
            {
                status = _api.SetTimerResolution(desired, true, out current);
            }
            catch (Exception ex)
            {
                _log.Line($"[timer] setting {ms} ms failed: {ex.GetType().Name}");
                return new TimerApplyResult(false, 0);
            }
            if (status != 0)
            {
                _log.Line($"[timer] setting {ms} ms failed: status 0x{status:X8}");
                return new TimerApplyResult(false, current / UnitsPerMs);
            }
            _applied = true;
            _log.Line($"[timer] resolution set to {current / UnitsPerMs:F3} ms (asked {ms} ms)");
            return new TimerApplyResult(true, current / UnitsPerMs);
        }
    }

    /// <summary>Withdraws this process's request; does nothing when none is in force.</summary>
    public void Restore()
    {
        lock (_gate)
        {
            if (!_applied) return;
            try
            {
                var status = _api.SetTimerResolution(0, false, out var current);
                if (status != 0)
                {
                    _log.Line($"[timer] restore failed: status 0x{status:X8}");
                    return;
                }
                _applied = false;
                _log.Line($"[timer] restored, resolution now {current / UnitsPerMs:F3} ms");
            }
            catch (Exception ex)
            {
                _log.Line($"[timer] restore failed: {ex.GetType().Name}");
            }
        }
    }
}
