namespace DravoLix.Modules.Monitor.Support
{
    /// <summary>
    /// A monotonic timestamp source for the benchmark's sleep measurements.
    /// </summary>
    public interface IHighResolutionClock
    {
        /// <summary>An opaque timestamp; compare two only through <see cref="GetElapsedMilliseconds"/>.</summary>
        long GetTimestamp();

        /// <summary>Milliseconds between two timestamps of this clock.</summary>
        double GetElapsedMilliseconds(long startTimestamp, long endTimestamp);
    }

    /// <summary>
    /// Blocks the calling thread; the benchmark measures how far each sleep overruns.
    /// </summary>
    public interface ISleeper
    {
        void Sleep(int milliseconds);
    }

    /// <summary>
    /// Raises the calling thread's priority for a measurement run and puts it back afterwards.
    /// </summary>
    public interface IThreadPriorityBooster
    {
        /// <summary>Boosts the calling thread; the token returned goes back to <see cref="Restore"/>.</summary>
        object? Boost();

        /// <summary>Restores the priority <see cref="Boost"/> saved, on the same thread.</summary>
        void Restore(object? token);
    }
}
