namespace DravoLix.Modules.Monitor.FrameTime
{
    /// <summary>
    /// A live frame-rate reading, or the reason there is none.
    /// </summary>
    /// <param name="FpsValue">Frames per second.</param>
    /// <param name="FrameTimeMs">Mean frame time in milliseconds.</param>
    /// <param name="UnavailableReason">Why nothing was read; null for a reading.</param>
    public sealed record FrameTimeReading(double FpsValue, double FrameTimeMs, string? UnavailableReason)
    {
        public bool IsAvailable => UnavailableReason is null;

        public static FrameTimeReading Unavailable(string reason) => new(0, 0, reason);
    }

    /// <summary>
    /// Reads the current frame rate of a process.
    /// </summary>
    public interface IFrameTimeProvider
    {
        /// <summary>The current reading for <paramref name="processName"/>; null when no game is chosen.</summary>
        FrameTimeReading GetReading(string? processName);
    }

    /// <summary>
    /// The provider for a build with no live frame-time source: every reading says so, and frame
    /// times come only from a capture through the DravoLix service.
    /// </summary>
    public sealed class UnavailableFrameTimeProvider : IFrameTimeProvider
    {
        public FrameTimeReading GetReading(string? processName) =>
            FrameTimeReading.Unavailable("Live frame-time readout is not available in this build; measure a running game below.");
    }
}
