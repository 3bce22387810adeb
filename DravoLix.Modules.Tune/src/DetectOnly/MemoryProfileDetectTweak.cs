namespace DravoLix.Modules.Tune.Tweaks.DetectOnly;

using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DravoLix.Core.TweakEngine;
using DravoLix.Modules.Tune.Tweaks.DetectOnly.Support;

/// <summary>
/// Reports whether the installed memory runs at the speed its modules report - the usual sign of
/// an XMP / EXPO profile being left off in the BIOS.
/// </summary>
public sealed class MemoryProfileDetectTweak : SystemFactTweakBase
{
    public const string TweakId = "detect.memory-profile";

    private readonly IMemoryProfileProbe _probe;

    public MemoryProfileDetectTweak(IMemoryProfileProbe? probe = null) : base(
        TweakId,
        "Memory Speed (XMP / EXPO)",
        TweakRisk.Moderate,
        "Reports the speed your memory is actually running at against the speed the modules report. " +
        "Most kits are sold at an XMP (Intel) or EXPO (AMD) speed that the board only uses once the " +
        "profile is switched on in the BIOS; left off, the memory runs at a slower default, which " +
        "costs frame rate in CPU-bound games. Windows does not always report the profile speed, so a " +
        "kit running at its reported speed is read as fine - check the speed printed on the box if " +
        "you are unsure. Rated Moderate because enabling a profile is a BIOS change, and an unstable " +
        "profile shows up as crashes rather than as a clear error.",
        articleUrl: "https://guides.example/how-to-enable-xmp-expo-for-gaming/")
    {
        // A null probe falls back to the shared WMI probe instance.
        _probe = probe ?? WmiMemoryProfileProbe.Instance;
    }

    protected override Task<SystemFact> ReadFactCoreAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        MemoryProbeReading reading = _probe.TryRead();
        // A failed read and zero modules both end here, so the aggregates below always work on at
        // least one module.
        if (!reading.Found || reading.Modules.Count == 0)
        {
            return Task.FromResult(SystemFact.Undeterminable(
                TweakId, "Could not read the installed memory modules, so their speed is unknown."));
        }

        IReadOnlyList<MemoryModuleReading> modules = reading.Modules;
        // The first generation any module reports wins; it stays Unknown only when no module
        // reports one.
        MemoryGeneration generation = modules.Select(m => m.Generation)
            .FirstOrDefault(g => g != MemoryGeneration.Unknown);
        // Min and Max skip nulls and pair the slowest running speed with the highest rating. For
        // example, modules at 4800/6000 and 4800/5600 give 4800 against 6000.
        int? configured = modules.Min(m => m.ConfiguredSpeedMtps);
        int? rated = modules.Max(m => m.RatedSpeedMtps);
        // The total is given only when every module reports a capacity, since a partial sum would
        // understate the installed memory.
        long? capacity = modules.All(m => m.CapacityBytes is not null) ? modules.Sum(m => m.CapacityBytes!.Value) : null;

        var values = new List<SystemFactValue>
        {
            new("moduleCount", modules.Count.ToString()),
            new("generation", generation == MemoryGeneration.Unknown ? null : generation.ToString()),
            new("configuredSpeedMtps", configured?.ToString()),
            new("ratedSpeedMtps", rated?.ToString()),
            new("totalCapacityBytes", capacity?.ToString()),
        };

        // Every module must report both speeds; one silent module leaves the comparison open.
        if (modules.Any(m => m.ConfiguredSpeedMtps is null || m.RatedSpeedMtps is null))
        {
            return Task.FromResult(new SystemFact(TweakId, SystemFactStatus.Unknown,
                $"Found {modules.Count} memory module(s), but Windows did not report both the running " +
                "and the rated speed for each, so the memory speed cannot be judged.", values));
        }

        // One module running below its own rating is enough: the whole channel runs at that speed.
        bool belowRated = modules.Any(m => m.ConfiguredSpeedMtps < m.RatedSpeedMtps);
        // Running above the rating also counts as Optimal; the message then reads this as a
        // profile in effect. Both messages use the aggregate speeds, not those of a single module.
        return Task.FromResult(belowRated
            ? new SystemFact(TweakId, SystemFactStatus.Suboptimal,
                $"Memory runs at {configured} MT/s, below the {rated} MT/s the modules report. The XMP / " +
                "EXPO profile is most likely off; the article shows where to switch it on in the BIOS.", values)
            : new SystemFact(TweakId, SystemFactStatus.Optimal,
                configured > rated
                    ? $"Memory runs at {configured} MT/s, above the modules' {rated} MT/s default - an XMP / EXPO profile is in effect."
                    : $"Memory runs at its reported {configured} MT/s.", values));
    }
}
