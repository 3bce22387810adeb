namespace DravoLix.Modules.Tune.Tweaks.DetectOnly;

using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DravoLix.Core.TweakEngine;
using DravoLix.Modules.Tune.Tweaks.DetectOnly.Support;

/// <summary>
/// Reports whether the graphics card has a large PCI memory window
/// - the signature of Resizable BAR being enabled.
///
/// Without it the CPU can only see 256 MB of video memory at a time; with it, the whole framebuffer.
/// </summary>
public sealed class ResizableBarDetectTweak : SystemFactTweakBase
{
    /// <summary>
    /// This id is also the FactId of every SystemFact this tweak returns, including the failure
    /// results built in the base class.
    /// </summary>
    public const string TweakId = "detect.resizable-bar";

    // A window of 512 MB or more is well past the legacy 256 MB PCI aperture, so the CPU can map
    // more of VRAM at once.
    private const long ResizableWindowThresholdBytes = 512L * 1024 * 1024;

    private readonly IResizableBarProbe _probe;

    public ResizableBarDetectTweak(IResizableBarProbe? probe = null) : base(
        TweakId,
        "Resizable BAR",
        TweakRisk.Moderate,
        "Reports whether your graphics card has a large PCI memory window - the signature of Resizable " +
        "BAR being enabled. Without it the CPU can only see 256 MB of video memory at a time; with it, " +
        "the whole framebuffer. The effect on frame rate is genuinely game-dependent: some titles gain, " +
        "some lose a little, most are unchanged, and DravoLix will not quote you a number it has not " +
        "measured on your machine. Enabling it needs UEFI boot with CSM off plus the BIOS switch (often " +
        "called Above 4G Decoding + Re-Size BAR Support), which is why this is rated Moderate: changing " +
        "boot mode on an already-installed Windows can leave it unbootable if done in the wrong order.",
        articleUrl: "https://guides.example/how-to-enable-resizable-bar-for-gaming/")
    {
        // A null probe falls back to the shared WMI probe instance. A supplied probe replaces the
        // machine read entirely.
        _probe = probe ?? WmiResizableBarProbe.Instance;
    }

    protected override Task<SystemFact> ReadFactCoreAsync(CancellationToken ct)
    {
        // Cancellation is checked only here. The probe read below is synchronous and is not given
        // the token, so it cannot be interrupted once started.
        ct.ThrowIfCancellationRequested();

        ResizableBarProbeReading reading = _probe.TryRead();
        // A failed read and an empty adapter list both give an Undeterminable fact with no values.
        if (!reading.Found || reading.Adapters.Count == 0)
        {
            return Task.FromResult(SystemFact.Undeterminable(
                TweakId,
                "Could not read the graphics adapters' assigned memory windows, so Resizable BAR state cannot be determined."));
        }

        // Prefer the discrete card if both are present - that is the one games actually use.
        List<GpuMemoryWindowReading> discrete = reading.Adapters
            .Where(a => a.Vendor is GpuVendor.Nvidia or GpuVendor.Amd).ToList();
        // A null window sorts as -1, so adapters that reported no window come last. For example,
        // windows of 256 MiB, null and 16 GiB pick the 16 GiB card. First() cannot throw: either
        // discrete is non-empty or Adapters was checked non-empty above.
        GpuMemoryWindowReading chosen = (discrete.Count > 0 ? discrete : reading.Adapters.ToList()).OrderByDescending(
            static a => a.LargestMemoryWindowBytes ?? -1L).First();

        // Values are gathered before any verdict, so the Unknown results below still carry what
        // was read. An Unknown vendor is recorded as null rather than as the enum name.
        var values = new List<SystemFactValue>
        {
            new("adapterName", chosen.AdapterName),
            new("vendor", chosen.Vendor == GpuVendor.Unknown ? null : chosen.Vendor.ToString()),
            new("largestMemoryWindowBytes", chosen.LargestMemoryWindowBytes?.ToString()),
            new("memoryWindowCount", chosen.MemoryWindowCount.ToString()),
            new("hasDiscreteAdapter", (discrete.Count > 0).ToString().ToLowerInvariant()),
        };

        string cardName = chosen.AdapterName ?? "the graphics adapter";

        // Because nulls sort last, reaching this branch means no candidate adapter reported a
        // window.
        if (chosen.LargestMemoryWindowBytes is not { } window)
        {
            return Task.FromResult(new SystemFact(TweakId, SystemFactStatus.Unknown,
                $"Windows reported no memory resources for {cardName}, so nothing can be concluded about Resizable BAR.",
                values));
        }

        // No discrete card means the window is carved out of system RAM rather than dedicated VRAM,
        // so the Resizable BAR signature does not apply.
        if (discrete.Count == 0)
        {
            // This check runs after the null-window check. An integrated-only machine with no
            // reported window therefore gets the "no memory resources" message instead.
            return Task.FromResult(new SystemFact(TweakId, SystemFactStatus.Unknown,
                "Only an integrated graphics adapter was found. Its memory window is carved out of system " +
                "RAM rather than a dedicated framebuffer, so the Resizable BAR signature does not apply to it.",
                values));
        }

        // Integer division truncates, so 536870912 bytes shows as 512. The verdict compares raw
        // bytes, not this rounded figure.
        long windowMiB = window / (1024L * 1024);

        // A window of exactly 512 MiB counts as Optimal.
        return Task.FromResult(window >= ResizableWindowThresholdBytes
            ? new SystemFact(TweakId, SystemFactStatus.Optimal,
                $"{cardName} has a {windowMiB} MB memory window - far larger than the legacy " +
                "256 MB aperture, which is what Resizable BAR being enabled looks like.", values)
            : new SystemFact(TweakId, SystemFactStatus.Suboptimal,
                $"{cardName} has only a {windowMiB} MB memory window - the legacy aperture, so " +
                "Resizable BAR is not in effect. Enabling it needs UEFI boot with CSM disabled plus the " +
                "BIOS switch; the article covers the order to do that in safely.", values));
    }
}
