/*
 * Scans for GPU shader-cache directories through an injectable probe and turns the scan into a
 * detection result without deleting anything. The checks run in order: a failed scan is Unknown,
 * an empty location list is Applied, and locations none of which could be measured are Unknown.
 * Otherwise the measured sizes are summed and listed largest first. The total is compared with the
 * 4 GB threshold to pick Applied or NotApplied, and a note counts any directories left unmeasured.
 */
using DravoLix.Core.TweakEngine;
using DravoLix.Modules.Tune.Tweaks.StorageMemory.Support;

namespace DravoLix.Modules.Tune.Tweaks.StorageMemory;

/// <summary>
/// Reports the size and location of the GPU shader caches.
///
/// These caches hold compiled shaders so that games do not compile them again on every launch,
/// so a large cache is normal. The reason to clear one is corruption after a driver update.
/// This tweak is detect-only: clearing a cache cannot be undone from here.
/// </summary>
public sealed class ShaderCacheDetectTweak : StorageMemoryDetectOnlyTweakBase
{
    /// <summary>Stable id for this tweak.</summary>
    public const string TweakId = "storage.shader-cache";

    /// <summary>
    /// Total cache size (4 GB) from which the caches are reported as worth reclaiming.
    /// </summary>
    private const long NotableTotalBytes = 4L * 1024 * 1024 * 1024;

    private readonly IShaderCacheProbe _probe;

    /// <summary>
    /// Builds the tweak with an injectable probe. Without one, the real filesystem is scanned.
    /// </summary>
    public ShaderCacheDetectTweak(IShaderCacheProbe? probe = null)
        : base(
            id: TweakId,
            displayName: "GPU Shader Cache",
            risk: TweakRisk.Safe,
            description: "Reports where your GPU's compiled shader caches live and how big they " +
                         "are. These caches are what stop a game re-compiling shaders every time " +
                         "you play, so a healthy cache is a good thing - the reason to clear one " +
                         "is corruption after a driver update, which shows up as stutter or " +
                         "visual glitches that a clean cache fixes. DravoLix reports rather " +
                         "than deletes: clearing a cache cannot be undone from here (the games " +
                         "rebuild it themselves, with a burst of first-run stutter while they " +
                         "do), and every entry in this catalog is required to have a working " +
                         "revert. The article walks through clearing each vendor's cache by " +
                         "hand.",
            learnMoreUrl: "https://gaming-guides.example/clear-shader-cache-to-fix-stuttering/")
    {
        // With no probe passed in, the shared Win32ShaderCacheProbe.Instance is used, so tests can
        // substitute a fake scan.
        _probe = probe ?? Win32ShaderCacheProbe.Instance;
    }

    protected override Task<TweakDetectionResult> DetectCoreAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var scan = _probe.Scan();

        // Found being false means the scan itself failed. That is a different case from a
        // successful scan that found no directories, which is checked next.
        if (!scan.Found)
        {
            return Task.FromResult(new TweakDetectionResult(
                TweakState.Unknown,
                "Could not scan for shader-cache directories, so their size is unknown.",
                DateTimeOffset.UtcNow));
        }

        if (scan.Locations.Count == 0)
        {
            return Task.FromResult(new TweakDetectionResult(
                TweakState.Applied,
                "No shader-cache directories found for NVIDIA, AMD, Intel or DirectX - nothing " +
                "cached yet, or the caches live somewhere non-standard on this machine.",
                DateTimeOffset.UtcNow));
        }

        // A location whose SizeBytes is null was found but could not be sized. It is left out of
        // the total but still counted, so the message can warn that the real total is higher.
        var measured = scan.Locations.Where(l => l.SizeBytes is not null).ToList();
        var unmeasured = scan.Locations.Count - measured.Count;

        // For example, two locations found that both have null sizes give "Found 2 shader-cache
        // directories but none could be measured".
        if (measured.Count == 0)
        {
            return Task.FromResult(new TweakDetectionResult(
                TweakState.Unknown,
                $"Found {scan.Locations.Count} shader-cache director" +
                $"{(scan.Locations.Count == 1 ? "y" : "ies")} " +
                "but none could be measured (in use or access denied), so their size is unknown.",
                DateTimeOffset.UtcNow));
        }

        // The null-forgiving access relies on the filter above, which keeps only locations with a
        // size.
        long totalBytes = measured.Sum(l => l.SizeBytes!.Value);
        // Largest first, so the list reads like "NVIDIA 2.5 GB, DirectX 512 MB".
        var perLocation = string.Join(", ",
            measured
                .OrderByDescending(l => l.SizeBytes)
                .Select(l => $"{l.Label} {FormatSize(l.SizeBytes!.Value)}"));
        // When every location was measured the note is empty; otherwise it picks "directory" or
        // "directories" by count.
        var unmeasuredNote = unmeasured <= 0
            ? string.Empty
            : $" ({unmeasured} further director{(unmeasured == 1 ? "y" : "ies")} could not be " +
              "measured, so the real total is higher.)";

        // Only a total strictly below 4 GB is Applied; exactly 4,294,967,296 bytes or more is
        // NotApplied.
        return totalBytes < NotableTotalBytes
            ? Task.FromResult(new TweakDetectionResult(
                TweakState.Applied,
                $"Shader caches total {FormatSize(totalBytes)}: {perLocation}.{unmeasuredNote} " +
                "Normal - the caches are " + "doing their job. Clear them only if you are troubleshooting stutter after a driver update.",
                DateTimeOffset.UtcNow))
            : Task.FromResult(new TweakDetectionResult(
                TweakState.NotApplied,
                $"Shader caches total {FormatSize(totalBytes)}: {perLocation}.{unmeasuredNote} " +
                "That is large enough to be " + "worth reclaiming if your system drive is tight - the games will rebuild what they need. Size alone is not a fault; clear them if you are chasing post-driver-update stutter.",
                DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// Below 1 GB this divides in whole numbers, so 536,870,912 bytes gives "512 MB" and anything
    /// under 1 MB gives "0 MB". From 1 GB up it shows at most one decimal, so 2,684,354,560 bytes
    /// gives "2.5 GB" and exactly 4 GB gives "4 GB".
    /// </summary>
    private static string FormatSize(long bytes) => bytes < 1024L * 1024 * 1024
        ? $"{bytes / (1024 * 1024)} MB"
        : $"{bytes / (1024.0 * 1024 * 1024):0.#} GB";
}
