namespace DravoLix.Modules.Tune.Tweaks.DetectOnly;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DravoLix.Core.TweakEngine;
using DravoLix.Modules.Tune.Tweaks.DetectOnly.Support;

/// <summary>
/// Reports which graphics driver the gaming adapter runs and how old it is. An old driver is a
/// common contributor to crashes and stutter in newer games.
/// </summary>
public sealed class GpuDriverDetectTweak : SystemFactTweakBase
{
    public const string TweakId = "detect.gpu-driver";

    /// <summary>A driver older than this is reported as worth updating.</summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromDays(365);

    private readonly IGpuDriverProbe _probe;

    public GpuDriverDetectTweak(IGpuDriverProbe? probe = null) : base(
        TweakId,
        "Graphics Driver",
        TweakRisk.Safe,
        "Reports the graphics driver your gaming adapter runs, its version and its date. Driver " +
        "updates carry game-specific fixes and shader-compiler changes, and a driver more than a year " +
        "old is a common contributor to crashes and stutter in newer games. DravoLix does not install " +
        "drivers: update through NVIDIA App, AMD Software or Intel's driver tool, or from the vendor's " +
        "site. Newest is not automatically best either - if a problem started right after an update, " +
        "rolling back is the fix.",
        articleUrl: "https://guides.example/how-to-update-graphics-drivers/")
    {
        // A null probe falls back to the shared WMI probe instance.
        _probe = probe ?? WmiGpuDriverProbe.Instance;
    }

    protected override Task<SystemFact> ReadFactCoreAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        GpuDriverProbeReading reading = _probe.TryRead();
        // A failed read and an empty adapter list both end as Undeterminable rather than as a
        // driver status.
        if (!reading.Found || reading.Adapters.Count == 0)
        {
            return Task.FromResult(SystemFact.Undeterminable(
                TweakId, "Could not read the graphics adapters, so the driver is unknown."));
        }

        // The discrete card is the one games use; otherwise the first Intel adapter.
        List<GpuDriverAdapterReading> candidates = reading.Adapters
            .Where(a => a.Vendor is GpuVendor.Nvidia or GpuVendor.Amd)
            .Concat(reading.Adapters.Where(a => a.Vendor == GpuVendor.Intel))
            .ToList();
        // Adapters can exist while none are from the three vendors; that is reported separately
        // from a failed read.
        if (candidates.Count == 0)
        {
            return Task.FromResult(SystemFact.Undeterminable(
                TweakId, "No NVIDIA, AMD or Intel graphics adapter was recognised, so there is no vendor driver to check."));
        }

        // NVIDIA and AMD adapters come first in the probe's own order, so with two discrete cards
        // the probe's order decides which one is checked.
        GpuDriverAdapterReading adapter = candidates[0];
        // This can be null; the summary then falls back to the Windows version string, then to
        // fixed text.
        string? vendorVersion = GpuDriverVersionParser.ToVendorVersion(adapter.Vendor, adapter.WindowsDriverVersion);
        var values = new List<SystemFactValue>
        {
            new("adapterName", adapter.AdapterName),
            new("vendor", adapter.Vendor.ToString()),
            new("windowsDriverVersion", adapter.WindowsDriverVersion),
            new("vendorDriverVersion", vendorVersion),
            new("driverDate", adapter.DriverDate?.ToString("yyyy-MM-dd")),
        };

        string cardName = adapter.AdapterName ?? "The graphics adapter";
        string version = vendorVersion ?? adapter.WindowsDriverVersion ?? "an unreported version";
        // A missing date gives Unknown, not Suboptimal, because the age cannot be judged without
        // it.
        if (adapter.DriverDate is not { } date)
        {
            return Task.FromResult(new SystemFact(TweakId, SystemFactStatus.Unknown,
                $"{cardName} runs driver {version}, but Windows did not report its date, so its age is unknown.", values));
        }

        // The comparison is strict: a driver 400 days old is Suboptimal, and one exactly 365 days
        // old is still Optimal.
        TimeSpan age = DateTimeOffset.UtcNow - date;
        return Task.FromResult(age > StaleAfter
            ? new SystemFact(TweakId, SystemFactStatus.Suboptimal,
                $"{cardName} runs driver {version} from {date:yyyy-MM-dd}, more than a year old. Updating " +
                "it is worth doing before chasing crashes or stutter in a recent game.", values)
            : new SystemFact(TweakId, SystemFactStatus.Optimal,
                $"{cardName} runs driver {version} from {date:yyyy-MM-dd}.", values));
    }
}
