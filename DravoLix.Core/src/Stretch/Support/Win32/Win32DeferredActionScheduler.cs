namespace DravoLix.Core.Stretch.Support;

/// <summary><see cref="IDeferredActionScheduler"/> over a one-shot thread-pool timer.</summary>
public sealed class Win32DeferredActionScheduler : IDeferredActionScheduler
{
    public static Win32DeferredActionScheduler Instance { get; } = new();

    private Win32DeferredActionScheduler() { }

    public IDisposable Schedule(TimeSpan delay, Action action)
    {
        // The timer is kept alive by the handle the caller holds, and runs the action once.
        return new System.Threading.Timer(_ => action(), null, delay, Timeout.InfiniteTimeSpan);
    }
}
