namespace DravoLix.Modules.Tune.Tweaks.DetectOnly.Support;

/// <summary>Storage bus classification.</summary>
public enum StorageBusKind
{
    /// <summary>
    /// Kept at zero so a default-initialised reading reports Unknown rather than a real bus.
    /// </summary>
    Unknown = 0,
    Ide = 1,
    Sata = 2,
    Nvme = 3,
    Usb = 4,
    Sas = 5,
    Scsi = 6,
    RaidController = 7,
    Virtual = 8,
    Other = 9,
}

/// <summary>Storage media classification.</summary>
public enum StorageMediaKind
{
    /// <summary>
    /// Zero so a default value reads Unknown; Unspecified is a separate value, not an alias.
    /// </summary>
    Unknown = 0,
    Unspecified = 1,
    Hdd = 2,
    Ssd = 3,
    StorageClassMemory = 4,
}

/// <summary>
/// Abstracts storage-device probing so unit tests don't depend on the host's
/// actual drives.
/// </summary>
public interface IStorageDeviceProbe
{
    /// <summary>Returns the current probe reading.</summary>
    StorageProbeReading TryRead();
}
