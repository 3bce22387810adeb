/*
 * Compares the last saved machine snapshot with the current one and returns change records, all
 * stamped with the current snapshot's time. Diff checks for the first-run case, then runs three
 * passes (Windows build, GPU drivers, game versions) that append to one shared list, so Windows
 * changes come first, then GPUs, then games. The Windows and game passes skip any value that is
 * blank on either side. The GPU pass reports added and removed adapters, but compares drivers only
 * when both raw versions are present.
 */
using System;
using System.Collections.Generic;

namespace DravoLix.Core.Upkeep;

/// <summary>One change from the last snapshot.</summary>
public sealed record MachineChange(
    MachineChangeKind Kind,
    string Subject,
    string From,
    string To,
    DateTimeOffset DetectedUtc);

public static partial class MachineStateDiff
{
    /// <summary>
    /// Changes from <paramref name="previous"/> to <paramref name="current"/>, skipping anything
    /// whose before- or after-value is unknown rather than reporting it. A null previous means
    /// first run -- nothing reportable.
    /// </summary>
    public static IReadOnlyList<MachineChange> Diff(MachineStateSnapshot? previous, MachineStateSnapshot current)
    {
        ArgumentNullException.ThrowIfNull(current);
        // With no baseline every item would look new, so nothing is reported; current is still
        // null-checked first.
        if (previous == null) return Array.Empty<MachineChange>();
        var at = current.TakenUtc;
        var changes = new List<MachineChange>();

        DiffWindows(previous.Windows, current.Windows, at, changes);
        // A null list counts as empty, so if only the previous snapshot lacks GPUs, every current
        // adapter is reported as GpuAdded.
        DiffGpus(previous.Gpus ?? Array.Empty<GpuDriverState>(), current.Gpus ?? Array.Empty<GpuDriverState>(), at, changes);
        DiffGames(previous.Games ?? Array.Empty<GameVersionState>(), current.Games ?? Array.Empty<GameVersionState>(), at, changes);
        return changes;
    }

    private static void DiffWindows(WindowsBuild before, WindowsBuild after, DateTimeOffset at, List<MachineChange> changes)
    {
        if (!IsKnown(before) || !IsKnown(after)) return;
        // The build number is compared trimmed and case-insensitively, while the UBR must match
        // exactly; " 22631" against "22631" with UBR 2861 on both sides is no change, but UBR 2861
        // to 3007 is.
        if (string.Equals(before.CurrentBuild.Trim(), after.CurrentBuild.Trim(), StringComparison.OrdinalIgnoreCase)
            && before.Ubr == after.Ubr)
            return;
        changes.Add(new MachineChange(MachineChangeKind.WindowsUpdated, "windows", before.Full, after.Full, at));
    }

    /// <summary>A build is known when its build number was read; the UBR alone does not make one.</summary>
    private static bool IsKnown(WindowsBuild? build) => !string.IsNullOrWhiteSpace(build?.CurrentBuild);

    private static void DiffGpus(IReadOnlyList<GpuDriverState> before, IReadOnlyList<GpuDriverState> after, DateTimeOffset at, List<MachineChange> changes)
    {
        // Adapters are matched by vendor and model, and the dictionaries ignore case, so
        // "NVIDIA|RTX 4070" matches "nvidia|rtx 4070"; two identical cards share one key.
        static string Key(GpuDriverState gpu) => $"{gpu.Vendor?.Trim()}|{gpu.Model?.Trim()}";
        // The reported version prefers NativeVersion, falls back to RawVersion, and is null when
        // both are blank.
        static string Version(GpuDriverState gpu)
        {
            if (!string.IsNullOrWhiteSpace(gpu.NativeVersion)) return gpu.NativeVersion;
            return string.IsNullOrWhiteSpace(gpu.RawVersion) ? null : gpu.RawVersion;
        }

        var previous = new Dictionary<string, GpuDriverState>(StringComparer.OrdinalIgnoreCase);
        foreach (var gpu in before)
            if (gpu != null) previous.TryAdd(Key(gpu), gpu);

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var gpu in after)
        {
            if (gpu == null) continue;
            var key = Key(gpu);
            if (!seen.Add(key)) continue; // the same adapter listed twice -- one change, not two
            if (!previous.TryGetValue(key, out var was))
            {
                changes.Add(new MachineChange(MachineChangeKind.GpuAdded, gpu.Vendor, null, Version(gpu), at));
                continue;
            }
            // Only RawVersion decides whether the driver changed (trimmed, case-insensitive), yet
            // the From and To values come from Version and may be the native strings.
            if (!string.IsNullOrWhiteSpace(was.RawVersion) && !string.IsNullOrWhiteSpace(gpu.RawVersion)
                && !string.Equals(was.RawVersion.Trim(), gpu.RawVersion.Trim(), StringComparison.OrdinalIgnoreCase))
                changes.Add(new MachineChange(MachineChangeKind.GpuDriverChanged, gpu.Vendor, Version(was), Version(gpu), at));
        }
        // Adapters in the baseline but absent now are reported as removed, with To left null.
        foreach (var (key, was) in previous)
            if (!seen.Contains(key)) changes.Add(new MachineChange(MachineChangeKind.GpuRemoved, was.Vendor, Version(was), null, at));
    }

    private static void DiffGames(IReadOnlyList<GameVersionState> before, IReadOnlyList<GameVersionState> after, DateTimeOffset at, List<MachineChange> changes)
    {
        var previous = new Dictionary<string, GameVersionState>(StringComparer.OrdinalIgnoreCase);
        // Games are keyed by exe name, ignoring case; entries with a blank name are dropped.
        foreach (var game in before)
            if (game != null && !string.IsNullOrWhiteSpace(game.ExeName)) previous.TryAdd(game.ExeName, game);

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var game in after)
        {
            if (game == null || string.IsNullOrWhiteSpace(game.ExeName) || !seen.Add(game.ExeName)) continue;
            if (!previous.TryGetValue(game.ExeName, out var was)) continue; // first sighting is tracking, not a change
            // Skipped when either version is blank, when Source differs between passes, or when
            // the trimmed versions match exactly; unlike the GPU check, this comparison is
            // case-sensitive.
            if (string.IsNullOrWhiteSpace(was.Version) || string.IsNullOrWhiteSpace(game.Version)
                || !string.Equals(was.Source, game.Source, StringComparison.OrdinalIgnoreCase)
                || string.Equals(was.Version.Trim(), game.Version.Trim(), StringComparison.Ordinal))
                continue;
            // The untrimmed versions are reported; a game missing from the current list produces
            // no change.
            changes.Add(new MachineChange(MachineChangeKind.GameUpdated, game.ExeName, was.Version, game.Version, at));
        }
    }
}
