namespace DravoLix.Core.Measurement;

/// <summary>
/// The figures of one frame-time capture of a game, or the reason there are none.
/// </summary>
/// <param name="Frames">Frames presented during the capture.</param>
/// <param name="DurationSeconds">Time the frames covered.</param>
/// <param name="AverageFps">Frames / DurationSeconds.</param>
/// <param name="OnePercentLowFps">1000 / P99FrameTimeMs: the frame rate the slowest 1% of frames ran at.</param>
/// <param name="P99FrameTimeMs">99th-percentile frame time over the whole capture.</param>
/// <param name="WindowP99FrameTimeMs">99th-percentile frame time of each complete five-second window.</param>
/// <param name="PresentMode">The present mode most frames used (e.g. "Hardware: Independent Flip").</param>
/// <param name="PresentModeChanged">True when frames used more than one present mode.</param>
/// <param name="UnavailableReason">Why nothing was captured (e.g. "process_not_running"); null for a capture.</param>
/// <param name="AverageGpuBusyMs">Mean GPU busy time per frame, when the capture reports it.</param>
/// <param name="AverageCpuBusyMs">Mean CPU busy time per frame, when the capture reports it.</param>
/// <param name="FpsPerSecond">Frames in each complete second, when known.</param>
public sealed record FrameCaptureSummary(
    int Frames,
    double DurationSeconds,
    double AverageFps,
    double OnePercentLowFps,
    double P99FrameTimeMs,
    IReadOnlyList<double> WindowP99FrameTimeMs,
    string PresentMode,
    bool PresentModeChanged,
    string? UnavailableReason,
    double? AverageGpuBusyMs = null,
    double? AverageCpuBusyMs = null,
    IReadOnlyList<double>? FpsPerSecond = null)
{
    /// <summary>True when the capture produced figures.</summary>
    public bool IsAvailable => UnavailableReason is null;

    /// <summary>A capture that did not happen, with its reason.</summary>
    public static FrameCaptureSummary Unavailable(string reason) =>
        new(0, 0, 0, 0, 0, Array.Empty<double>(), string.Empty, false, reason);
}
