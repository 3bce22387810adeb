using System.Management;

namespace DravoLix.Modules.Tune.Tweaks.DetectOnly.Support;

/// <summary>
/// Physical disks as the Windows Storage Management provider reports them (MSFT_PhysicalDisk in
/// the root\Microsoft\Windows\Storage namespace) — the name plus the media type, interconnect,
/// capacity and boot status this module reads for the storage tweaks' detection. "Found" means the
/// namespace was queryable at all.
/// </summary>
public sealed record StorageProbeReading(
    bool Found,
    IReadOnlyList<PhysicalDiskReading> Disks)
{
    /// <summary>The reading when the storage namespace could not be queried: not found, no disks.</summary>
    public static StorageProbeReading NotFound { get; } = new(false, Array.Empty<PhysicalDiskReading>());
}

/// <summary>
/// Reads Windows Storage Management over WMI (root\Microsoft\Windows\Storage). Maps the provider's
/// numeric enums onto <see cref="StorageMediaKind"/> and <see cref="StorageBusKind"/>.
/// </summary>
public sealed class WmiStorageDeviceProbe : IStorageDeviceProbe
{
    public static readonly WmiStorageDeviceProbe Instance = new();

    private const string StorageNamespace = @"root\Microsoft\Windows\Storage";

    public StorageProbeReading TryRead()
    {
        try
        {
            // The boot disk is looked up first and in its own try, so an unreadable partition list
            // leaves boot status unknown instead of discarding every disk reading.
            var bootDiskNumber = TryFindBootDiskNumber();

            var disks = new List<PhysicalDiskReading>();
            using var searcher = new ManagementObjectSearcher(
                StorageNamespace,
                "SELECT FriendlyName, DeviceId, MediaType, BusType, Size FROM MSFT_PhysicalDisk");
            // The first exception while enumerating abandons the disks collected so far; callers
            // get NotFound, never a partial list.
            foreach (ManagementBaseObject disk in searcher.Get())
            {
                // DeviceId is compared with the boot partition's DiskNumber. If either is missing,
                // IsSystemDisk stays null (unknown) rather than false.
                var deviceId = ToInt32(disk["DeviceId"]);
                disks.Add(new PhysicalDiskReading(
                    FriendlyName: disk["FriendlyName"] is string name && !string.IsNullOrWhiteSpace(name)
                        ? name.Trim()
                        : null,
                    Media: ToMediaKind(ToInt32(disk["MediaType"])),
                    Bus: ToBusKind(ToInt32(disk["BusType"])),
                    SizeBytes: ToInt64(disk["Size"]),
                    IsSystemDisk: bootDiskNumber.HasValue && deviceId.HasValue
                        ? bootDiskNumber == deviceId
                        : null));
            }

            return new StorageProbeReading(true, disks);
        }
        catch
        {
            // A missing storage namespace, denied access or any other failure all read as "not
            // found".
            return StorageProbeReading.NotFound;
        }
    }

    /// <summary>
    /// The number of the boot partition's disk, when a partition carries the boot flag. No boot
    /// flag, or a failed partition query, simply leaves each disk's boot status undeterminable
    /// rather than failing the probe.
    /// </summary>
    private static int? TryFindBootDiskNumber()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                StorageNamespace,
                "SELECT DiskNumber, IsBoot FROM MSFT_Partition");
            foreach (ManagementBaseObject partition in searcher.Get())
            {
                // The first partition carrying the boot flag decides the boot disk; later ones are
                // not read.
                if (partition["IsBoot"] is bool isBoot && isBoot)
                    return ToInt32(partition["DiskNumber"]);
            }
        }
        catch
        {
            // Ignore — an unreadable partition list is not a reason to withhold disk readings.
        }

        return null;
    }

    private static int? ToInt32(object? value)
    {
        // An unconvertible or overflowing value becomes null instead of throwing, so one odd
        // property cannot sink the whole probe.
        try { return value is null ? null : Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture); }
        catch { return null; }
    }

    private static long? ToInt64(object? value)
    {
        // For example, a Size above long.MaxValue overflows and reads as null rather than failing
        // the disk.
        try { return value is null ? null : Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture); }
        catch { return null; }
    }

    /// <summary>MSFT_PhysicalDisk.MediaType: 0 Unspecified, 3 HDD, 4 SSD, 5 SCM.</summary>
    internal static StorageMediaKind ToMediaKind(int? mediaType) => mediaType switch
    {
        0 => StorageMediaKind.Unspecified,
        3 => StorageMediaKind.Hdd,
        4 => StorageMediaKind.Ssd,
        5 => StorageMediaKind.StorageClassMemory,
        _ => StorageMediaKind.Unknown
    };

    /// <summary>MSFT_PhysicalDisk.BusType general values (a selection).</summary>
    internal static StorageBusKind ToBusKind(int? busType) => busType switch
    {
        1 => StorageBusKind.Scsi,
        2 or 3 => StorageBusKind.Ide,
        7 => StorageBusKind.Usb,
        8 => StorageBusKind.RaidController,
        10 => StorageBusKind.Sas,
        11 => StorageBusKind.Sata,
        14 or 15 or 16 => StorageBusKind.Virtual,
        17 => StorageBusKind.Nvme,
        null or 0 => StorageBusKind.Unknown,
        _ => StorageBusKind.Other
    };
}
