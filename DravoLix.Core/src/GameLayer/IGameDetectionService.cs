namespace DravoLix.Core.GameLayer;

/// <summary>
/// Watches the running processes. GameDetected/GameExited fire for the exes of the watch set;
/// DiscoveredGameDetected/DiscoveredGameExited for a game that discovery recognised outside it.
/// Every event carries the normalized exe name and may fire on a background thread.
/// </summary>
public interface IGameDetectionService
{
    event Action<string>? GameDetected;
    event Action<string>? GameExited;
    event Action<string>? DiscoveredGameDetected;
    event Action<string>? DiscoveredGameExited;

    /// <summary>Replaces the set of exes that raise GameDetected/GameExited.</summary>
    void SetWatchedExes(IEnumerable<string> exeNames);

    /// <summary>Starts polling; a second call does nothing.</summary>
    void Start();

    /// <summary>Stops polling and forgets what was running, so a restart detects again.</summary>
    void Stop();
}
