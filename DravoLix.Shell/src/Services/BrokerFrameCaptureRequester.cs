/*
 * Asks the broker client to capture frame times for a named process and turns the reply into a
 * FrameCaptureSummary. IsAvailable and AvailabilityChanged pass straight through to the broker, so
 * handlers are attached to the broker's own event.
 */
using DravoLix.Core.Broker;
using DravoLix.Core.Measurement;

namespace DravoLix.Shell.Services;

/// <summary>
/// App-side seam over <see cref="IBrokerClient.CaptureFrameTimesAsync"/>: translates a
/// successful reply into a <see cref="FrameCaptureSummary"/>, and an unsuccessful one into
/// an unavailable capture carrying the broker's reason.
/// </summary>
public sealed class BrokerFrameCaptureRequester : IFrameCaptureRequester
{
    private readonly IBrokerClient _broker;

    public BrokerFrameCaptureRequester(IBrokerClient broker)
    {
        _broker = broker ?? throw new ArgumentNullException(nameof(broker));
    }

    public bool IsAvailable => _broker.IsAvailable;

    public event Action? AvailabilityChanged
    {
        add => _broker.AvailabilityChanged += value;
        remove => _broker.AvailabilityChanged -= value;
    }

    public async Task<FrameCaptureSummary> CaptureAsync(
        string processName, int seconds, CancellationToken ct = default)
    {
        var reply = await _broker.CaptureFrameTimesAsync(processName, seconds, ct)
            .ConfigureAwait(false);

        // An Ok reply still counts as failed when it carries an unavailable reason. The reason
        // text is taken in order: the unavailable reason, then the error, then "capture_failed".
        if (!reply.Ok || reply.CaptureUnavailableReason is not null)
        {
            return FrameCaptureSummary.Unavailable(
                reply.CaptureUnavailableReason ?? reply.Error ?? "capture_failed");
        }

        // Missing counts and timings become 0, missing windows an empty array, a missing present
        // mode an empty string, and a missing change flag false. The ninth argument is always
        // null, and the GPU, CPU and per-second FPS values pass through even when null.
        return new FrameCaptureSummary(
            Frames: reply.Frames ?? 0,
            DurationSeconds: reply.DurationSeconds ?? 0,
            AverageFps: reply.AverageFps ?? 0,
            OnePercentLowFps: reply.OnePercentLowFps ?? 0,
            P99FrameTimeMs: reply.P99FrameTimeMs ?? 0,
            WindowP99FrameTimeMs: reply.WindowP99FrameTimeMs ?? Array.Empty<double>(),
            PresentMode: reply.PresentMode ?? string.Empty,
            PresentModeChanged: reply.PresentModeChanged ?? false,
            null,
            AverageGpuBusyMs: reply.AverageGpuBusyMs,
            AverageCpuBusyMs: reply.AverageCpuBusyMs,
            FpsPerSecond: reply.FpsPerSecond);
    }
}
