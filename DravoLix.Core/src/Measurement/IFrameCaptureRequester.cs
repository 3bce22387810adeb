namespace DravoLix.Core.Measurement;

/// <summary>Asks the DravoLix service to capture a game's frame times.</summary>
public interface IFrameCaptureRequester
{
    /// <summary>Whether the service that captures is reachable.</summary>
    bool IsAvailable { get; }

    /// <summary>Raised when <see cref="IsAvailable"/> may have changed.</summary>
    event Action? AvailabilityChanged;

    /// <summary>Captures <paramref name="processName"/> for <paramref name="seconds"/>; an unavailable summary says why not.</summary>
    Task<FrameCaptureSummary> CaptureAsync(string processName, int seconds, CancellationToken ct = default);
}
