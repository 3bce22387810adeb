namespace DravoLix.Modules.Tune.Tweaks.DetectOnly;

using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DravoLix.Core.TweakEngine;
using DravoLix.Modules.Tune.Tweaks.DetectOnly.Support;

/// <summary>
/// Reports whether the drive Windows (and most games) live on is an NVMe SSD, a SATA SSD, or an HDD.
///
/// This is the one hardware fact in this list that software cannot work around: a game streaming
/// textures off a spinning disk hitches while it waits for the platter, and no tweak in this catalog
/// changes that. Between NVMe and SATA SSD the difference is real but modest and shows up in load
/// times far more than in frame rate - so DravoLix flags an HDD and leaves both SSD types alone
/// rather than inventing an upgrade you do not need.
/// </summary>
public sealed class StorageTypeDetectTweak : SystemFactTweakBase
{
    public const string TweakId = "detect.storage-type";

    private readonly IStorageDeviceProbe _probe;

    public StorageTypeDetectTweak(IStorageDeviceProbe? probe = null) : base(
        TweakId,
        "System Drive Type",
        TweakRisk.Safe,
        "Reports whether Windows (and, usually, your games) live on an NVMe SSD, a SATA SSD, or a hard " +
        "disk. This is the one hardware fact in this list that software cannot work around: a game " +
        "streaming textures off a spinning disk hitches while it waits for the platter, and no tweak in " +
        "this catalog changes that. Between NVMe and SATA SSD the difference is real but modest and " +
        "shows up in load times far more than in frame rate - so DravoLix flags an HDD and leaves both " +
        "SSD types alone rather than inventing an upgrade you do not need.",
        articleUrl: "https://guides.example/nvme-vs-sata-ssd-for-gaming/")
    {
        // A null probe falls back to the shared WMI probe instance.
        _probe = probe ?? WmiStorageDeviceProbe.Instance;
    }

    protected override Task<SystemFact> ReadFactCoreAsync(CancellationToken ct)
    {
        // Cancellation is checked only here. The synchronous probe read is not given the token.
        ct.ThrowIfCancellationRequested();

        StorageProbeReading reading = _probe.TryRead();
        // A failed read and a list with no disks both give an Undeterminable fact with no values.
        if (!reading.Found || reading.Disks.Count == 0)
        {
            return Task.FromResult(SystemFact.Undeterminable(
                TweakId, "Could not read the machine's physical disks, so the system drive type is unknown."));
        }

        // A null IsSystemDisk counts as "not the system disk". If several disks are flagged, the
        // first one wins.
        PhysicalDiskReading? systemDisk = reading.Disks.FirstOrDefault(static d => d.IsSystemDisk == true);
        // When the partition cannot be traced to a disk we still have to say something - but we will
        // not guess which drive the games live on.
        bool identified = reading.Disks.Any(static d => d.IsSystemDisk == true);

        // Every systemDisk dereference here is guarded by identified. It is true exactly when the
        // FirstOrDefault search above found a match. Unknown media and bus are recorded as null
        // rather than as the enum name.
        var values = new List<SystemFactValue>
        {
            new("diskCount", reading.Disks.Count.ToString()),
            new("systemDiskIdentified", identified.ToString().ToLowerInvariant()),
            new("systemDiskModel", identified ? systemDisk!.FriendlyName : null),
            new("systemDiskMedia", !identified || systemDisk!.Media == StorageMediaKind.Unknown
                ? null : systemDisk.Media.ToString()),
            new("systemDiskBus", !identified || systemDisk!.Bus == StorageBusKind.Unknown
                ? null : systemDisk.Bus.ToString()),
            new("systemDiskSizeBytes", !identified ? null : systemDisk!.SizeBytes?.ToString()),
        };

        // An untraced system disk is Unknown, but unlike a failed read it still carries the disk
        // count.
        if (!identified)
        {
            return Task.FromResult(new SystemFact(TweakId, SystemFactStatus.Unknown,
                $"Found {reading.Disks.Count} physical disk(s), but Windows' boot partition could not " +
                "be traced to one of them, so which drive the system runs from is unknown.", values));
        }

        string model = systemDisk!.FriendlyName ?? "The system drive";
        string mediaDescription = Describe(systemDisk.Media, systemDisk.Bus);

        // Only an HDD is Suboptimal. NVMe and SATA SSDs are both Optimal. Unknown or unrecognised
        // media falls to the last arm, which names the bus only when it is known.
        return Task.FromResult(systemDisk.Media switch
        {
            StorageMediaKind.Hdd => new SystemFact(TweakId, SystemFactStatus.Suboptimal,
                $"{model} is a spinning hard disk. Games installed here will hitch while streaming " +
                "assets, and that is a hardware limit rather than something a tweak can smooth out - " +
                "moving the games you actually play onto an SSD is the fix.", values),

            StorageMediaKind.Ssd or StorageMediaKind.StorageClassMemory => new SystemFact(TweakId,
                SystemFactStatus.Optimal,
                $"{model} is {mediaDescription}. That is the right side of the only storage difference " +
                "that matters for stutter.", values),

            _ => new SystemFact(TweakId, SystemFactStatus.Unknown,
                $"{model} was found, but Windows did not report a media type we recognize" +
                (systemDisk.Bus == StorageBusKind.Unknown ? "." : $" (bus: {systemDisk.Bus})."), values),
        });
    }

    /// <summary>
    /// An SSD on a bus other than NVMe or SATA, or on an unknown bus, is described as a plain SSD.
    /// </summary>
    private static string Describe(StorageMediaKind media, StorageBusKind bus) => (media, bus) switch
    {
        (StorageMediaKind.Ssd, StorageBusKind.Nvme) => "an NVMe SSD",
        (StorageMediaKind.Ssd, StorageBusKind.Sata) => "a SATA SSD",
        (StorageMediaKind.Ssd, _) => "an SSD",
        (StorageMediaKind.StorageClassMemory, _) => "persistent (storage-class) memory",
        _ => "solid-state storage",
    };
}
