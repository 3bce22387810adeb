namespace DravoLix.Modules.Tune.Tweaks.DetectOnly.Support;

/// <summary>
/// Raw hardware data about a single storage device.
/// </summary>
/// <param name="FriendlyName">Device display name.</param>
/// <param name="Media">HDD / SSD / SCM / Unspecified.</param>
/// <param name="Bus">USB / SATA / NVMe / SCSI / etc.</param>
/// <param name="SizeBytes">Total capacity in bytes, or <c>null</c> if WMI did not return it.</param>
/// <param name="IsSystemDisk">True if Windows reports this as the OS boot disk.</param>
public sealed record PhysicalDiskReading(
    string? FriendlyName,
    StorageMediaKind Media,
    StorageBusKind Bus,
    long? SizeBytes,
    bool? IsSystemDisk);
