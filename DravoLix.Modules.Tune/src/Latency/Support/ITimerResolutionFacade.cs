namespace DravoLix.Modules.Tune.Tweaks.Latency.Support;

/// <summary>
/// Abstracts the timer-resolution query so unit tests don't need a live host.
/// </summary>
public interface ITimerResolutionFacade
{
    /// <summary>Returns the current state of the system's timer resolution.</summary>
    TimerResolutionReading TryQuery();
}
