using DravoLix.Core.Platform;

namespace DravoLix.Shell.Services;

/// <summary>
/// Sends the feedback form as one telemetry event, beside this installation's anonymous id.
/// </summary>
public sealed class FeedbackService : IFeedbackService
{
    private const string FeedbackEvent = "suite_feedback";

    private readonly ITelemetryService _telemetry;

    public FeedbackService(ITelemetryService telemetry)
    {
        _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
    }

    public Task<bool> SendAsync(string message, string kind, string? contact)
    {
        try
        {
            _telemetry.Track(FeedbackEvent, new { kind, message, contact });
            return Task.FromResult(true);
        }
        catch
        {
            // The form offers a retry on false.
            return Task.FromResult(false);
        }
    }
}
