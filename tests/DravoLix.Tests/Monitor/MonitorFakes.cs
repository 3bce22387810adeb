using DravoLix.Modules.Monitor.Support;

namespace DravoLix.Tests.Monitor;

/// <summary>
/// A clock in microseconds that only moves when something sleeps on it: each sleep advances it
/// by the next scripted step (repeating the last). With <see cref="BlockAfter"/> set, the sleep
/// after that many signals <see cref="Reached"/> and waits until <see cref="Release"/>.
/// </summary>
internal sealed class ScriptedSleepClock(params long[] stepsUs) : IHighResolutionClock, ISleeper
{
    private long _nowUs;
    private int _sleeps;
    private readonly ManualResetEventSlim _gate = new(false);

    public int? BlockAfter { get; init; }
    public int RealSleepMs { get; init; }
    public ManualResetEventSlim Reached { get; } = new(false);
    public List<int> Requested { get; } = new();

    public long GetTimestamp() => Interlocked.Read(ref _nowUs);

    public double GetElapsedMilliseconds(long startTimestamp, long endTimestamp) => (endTimestamp - startTimestamp) / 1000.0;

    public void Sleep(int milliseconds)
    {
        if (BlockAfter is { } n && _sleeps == n)
        {
            Reached.Set();
            _gate.Wait();
        }

        lock (Requested) Requested.Add(milliseconds);
        if (RealSleepMs > 0) Thread.Sleep(RealSleepMs);
        Interlocked.Add(ref _nowUs, stepsUs[Math.Min(_sleeps, stepsUs.Length - 1)]);
        _sleeps++;
    }

    public void Release() => _gate.Set();
}

/// <summary>Records the thread of each Boost and Restore.</summary>
internal sealed class RecordingBooster : IThreadPriorityBooster
{
    public int? BoostThread { get; private set; }
    public int? RestoreThread { get; private set; }
    public object? RestoredToken { get; private set; }

    public object? Boost()
    {
        BoostThread = Environment.CurrentManagedThreadId;
        return "token";
    }

    public void Restore(object? token)
    {
        RestoreThread = Environment.CurrentManagedThreadId;
        RestoredToken = token;
    }
}
