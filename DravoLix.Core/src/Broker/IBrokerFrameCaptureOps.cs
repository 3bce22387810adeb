namespace DravoLix.Core.Broker;

/// <summary>
/// The service's frame-time capture of a running game; a capture already running answers
/// <see cref="FrameCaptureAttempt.Busy"/>.
/// </summary>
public interface IBrokerFrameCaptureOps
{
    Task<FrameCaptureAttempt> CaptureAsync(string processName, int seconds, CancellationToken ct);
}
