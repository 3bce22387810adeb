using DravoLix.Core.Stretch.Support;

namespace DravoLix.Core.Stretch;

/// <summary>
/// The "keep this mode?" countdown: <see cref="Arm"/> schedules a revert that runs unless
/// <see cref="Confirm"/> comes first. Arming again replaces the pending revert.
/// </summary>
public sealed class AutoRevertGuard
{
    private readonly IDeferredActionScheduler _scheduler;
    private readonly object _gate = new();
    private IDisposable? _pending;

    public AutoRevertGuard(IDeferredActionScheduler scheduler)
    {
        _scheduler = scheduler;
    }

    /// <summary>Runs <paramref name="revert"/> after <paramref name="seconds"/> unless confirmed first.</summary>
    public void Arm(Action revert, int seconds)
    {
        lock (_gate)
        {
            _pending?.Dispose();
            IDisposable? handle = null;
            handle = _scheduler.Schedule(TimeSpan.FromSeconds(seconds), () =>
            {
                lock (_gate)
                {
                    // A confirm or a newer arm since scheduling means this revert is no longer wanted.
                    if (!ReferenceEquals(_pending, handle)) return;
                    _pending = null;
                }
                revert();
            });
            _pending = handle;
        }
    }

    /// <summary>Keeps the mode: the pending revert never runs.</summary>
    public void Confirm()
    {
        lock (_gate)
        {
            _pending?.Dispose();
            _pending = null;
        }
    }
}
