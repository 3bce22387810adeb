namespace DravoLix.Modules.Tune.Tweaks.StorageMemory.Support;

/// <summary>
/// Abstracts the standby-list purge and the standby-size query so unit tests don't need
/// a live host.
/// </summary>
public interface IStandbyListFacade
{
    /// <summary>
    /// Returns the current standby-list size in bytes, or <c>null</c> when the host couldn't
    /// be queried.
    /// </summary>
    ulong? TryGetStandbyBytes();

    /// <summary>Runs the standby-list clear primitive; returns the outcome classification.</summary>
    StandbyListClearResult TryClear();
}
