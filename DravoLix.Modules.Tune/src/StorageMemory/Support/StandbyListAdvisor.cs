namespace DravoLix.Modules.Tune.Tweaks.StorageMemory.Support;

/// <summary>
/// Action a runner should take for the given standby-list readings.
/// </summary>
public enum StandbyListAction
{
    /// <summary>Thresholds not met; nothing is done.</summary>
    NoAction = 0,

    /// <summary>Runner should call <see cref="IStandbyListFacade.TryClear"/>.</summary>
    Clear = 1,
}

/// <summary>
/// Reason behind a <see cref="StandbyListAction"/>.
/// </summary>
public enum StandbyListReason
{
    /// <summary>All gates pass.</summary>
    ThresholdsMet = 0,

    /// <summary>Free memory is sufficient; senseless to purge.</summary>
    FreeMemoryAboveThreshold = 1,

    /// <summary>Standby-list cache isn't large enough to be worth purging.</summary>
    StandbyListBelowThreshold = 2,

    /// <summary>Host could not be asked for available physical memory.</summary>
    AvailableMemoryUnavailable = 3,

    /// <summary>Host could not be asked for the standby-list size.</summary>
    StandbyListSizeUnavailable = 4,
}
