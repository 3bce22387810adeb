namespace DravoLix.Core.Platform;

/// <summary>Anonymous usage events.</summary>
public interface ITelemetryService
{
    /// <summary>This installation's anonymous id, stable across runs.</summary>
    string AnonId { get; }

    void Track(string eventName, object? properties = null);
}
