/*
 * Measures whether a machine change moved each game's 1% low fps, using sessions that fall within
 * 30 days either side of the change. Sessions with fewer than 60 sampled seconds are dropped, and
 * the rest are grouped by executable name, ignoring case. Analyze sets the window and passes each
 * group's two sides to Judge. Judge requires three sessions per side, then asks FindConfound
 * whether another change overlapped, and only then runs the efficacy engine on the two lists of
 * lows. Describe and ConfoundText turn a GameImpact into a sentence for display.
 */
using DravoLix.Core.Efficacy;
using DravoLix.Core.Sessions;

namespace DravoLix.Core.Upkeep;

// Proves the game changed by MEASURING, not by correlating a date:
// for every game with sessions either side of a change, compare the
// 1% lows through the efficacy engine. A move that coincides with a
// game update, a Windows update, a driver change or a stretch change
// is reported as CONFOUNDED — never silently credited to the driver.
public static class ChangeImpactAnalyzer
{
    /// <summary>
    /// Half-width of the window: a boundary detected on day D covers sessions from D-30 to D+30.
    /// </summary>
    private static readonly TimeSpan Window = TimeSpan.FromDays(30);

    // Other changes that can move the same metric; an overlap in the
    // window means we cannot say the boundary was the cause.
    public const string GameUpdatedReason = "game_updated";
    public const string WindowsUpdatedReason = "windows_updated";
    public const string DriverChangedReason = "driver_changed";
    public const string StretchChangedReason = "stretch_changed";

    // Sessions with fewer sampled seconds than this carry no usable
    // 1% low and are left out.
    private const double MinSampledSeconds = 60;

    // Fewer usable sessions than this on either side is reported as
    // not enough data.
    private const int MinSessionsPerSide = 3;

    // Games with sessions on either side of the change are judged.
    public static ChangeImpact Analyze(
        MachineChange boundary,
        IReadOnlyList<GameSessionRecord> sessions,
        IReadOnlyList<MachineChange> otherChanges)
    {
        var at = boundary.DetectedUtc;
        var windowStart = at - Window;
        var windowEnd = at + Window;

        // Sessions with a null Performance fail the property pattern and are dropped. Ordering by
        // key gives alphabetical output.
        var judged = sessions
            .Where(s => s.Performance is { SampledSeconds: >= MinSampledSeconds })
            .GroupBy(s => s.ExeName, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);

        var games = new List<GameImpact>();
        foreach (var group in judged)
        {
            // Before is keyed on EndedUtc and after on StartedUtc, so a session that starts before
            // the boundary and ends after it lands on neither side. The boundary instant itself
            // counts as after.
            var before = group.Where(s => s.EndedUtc >= windowStart && s.EndedUtc < at).ToList();
            var after = group.Where(s => s.StartedUtc >= at && s.StartedUtc <= windowEnd).ToList();
            // A game with no sessions on either side is omitted entirely. A game with sessions on
            // only one side is still judged and comes back as NotEnoughData.
            if (before.Count == 0 && after.Count == 0)
            {
                continue;
            }

            // Grouping ignores case, so the reported name takes the casing of the group's first
            // session.
            games.Add(Judge(group.First().ExeName, boundary, before, after, otherChanges, windowStart, windowEnd));
        }

        return new ChangeImpact(boundary, games);
    }

    private static GameImpact Judge(
        string exe,
        MachineChange boundary,
        List<GameSessionRecord> before,
        List<GameSessionRecord> after,
        IReadOnlyList<MachineChange> otherChanges,
        DateTimeOffset windowStart,
        DateTimeOffset windowEnd)
    {
        // For example, 5 sessions before and 2 after returns NotEnoughData with counts 5 and 2, no
        // averages and no confound check. A thin-data game is therefore never reported as
        // Confounded.
        if (before.Count < MinSessionsPerSide || after.Count < MinSessionsPerSide)
        {
            return new GameImpact(exe, ImpactVerdict.NotEnoughData, null, null, before.Count, after.Count, null);
        }

        var confound = FindConfound(exe, boundary, before, after, otherChanges, windowStart, windowEnd);
        if (confound is not null)
        {
            return new GameImpact(exe, ImpactVerdict.Confounded, null, null, before.Count, after.Count, confound);
        }

        var beforeLows = before
            .Select(s => s.Performance!.OnePercentLowFps)
            .ToList();
        var afterLows = after
            .Select(s => (s.Performance!.OnePercentLowFps))
            .ToList();

        // Options sets the engine's minimum samples per side to the same 3 used above, so both
        // gates agree. Contamination is passed as Clean because overlapping changes were already
        // screened out by FindConfound.
        var report = EfficacyPolicy.Evaluate(
            tweakId: "upkeep.impact",
            metric: LowsMetric,
            design: EfficacyDesign.Sequential,
            before: EfficacySampleSet.From(beforeLows),
            after: EfficacySampleSet.From(afterLows),
            pairedDifferences: null,
            contamination: RunContamination.Clean,
            options: Options,
            explanationOverride: null,
            completedAtUtc: boundary.DetectedUtc);

        // Any other engine verdict maps to NotEnoughData, which also nulls both averages below.
        var verdict = report.Verdict switch
        {
            EfficacyVerdict.Improved => ImpactVerdict.Better,
            EfficacyVerdict.Regressed => ImpactVerdict.Worse,
            EfficacyVerdict.NoDetectableChange => ImpactVerdict.NoDetectableChange,
            _ => ImpactVerdict.NotEnoughData
        };

        return new GameImpact(
            exe,
            verdict,
            verdict == ImpactVerdict.NotEnoughData ? null : beforeLows.Average(),
            verdict == ImpactVerdict.NotEnoughData ? null : afterLows.Average(),
            before.Count,
            after.Count,
            null);
    }

    private static string? FindConfound(
        string exe,
        MachineChange boundary,
        List<GameSessionRecord> before,
        List<GameSessionRecord> after,
        IReadOnlyList<MachineChange> otherChanges,
        DateTimeOffset windowStart,
        DateTimeOffset windowEnd)
    {
        // The window bounds are inclusive here, and the boundary itself is excluded through
        // MachineChange's equality.
        var overlapping = otherChanges
            .Where(c => c != boundary
                && c.DetectedUtc >= windowStart
                && c.DetectedUtc <= windowEnd)
            .ToList();

        // The order of the checks decides which reason is reported when several changes overlap:
        // game update, then Windows, then driver, then stretch. Only an update to this same
        // executable counts, while Windows and driver changes confound every game.
        if (overlapping.Any(c => c.Kind == MachineChangeKind.GameUpdated
            && string.Equals(c.Subject, exe, StringComparison.OrdinalIgnoreCase)))
        {
            return GameUpdatedReason;
        }

        if (overlapping.Any(c => c.Kind == MachineChangeKind.WindowsUpdated))
        {
            return WindowsUpdatedReason;
        }

        if (overlapping.Any(c => c.Kind == MachineChangeKind.GpuDriverChanged))
        {
            return DriverChangedReason;
        }

        // Modes are compared as sets. Before {A} with after {A, B} differs, but {A, B} on both
        // sides matches even when the proportions shift.
        var beforeModes = new HashSet<StretchSessionMode>(before.Select(s => s.Stretch));
        var afterModes = after.Select(s => s.Stretch).ToHashSet();
        if (!beforeModes.SetEquals(afterModes))
        {
            return StretchChangedReason;
        }

        return null;
    }

    public static string Describe(GameImpact impact, string gameName, string changeLabel)
    {
        // Both averages must be present. Otherwise a Better or Worse verdict falls through to the
        // default "not enough sessions" text.
        if (impact.Verdict is ImpactVerdict.Better or ImpactVerdict.Worse
            && impact.BeforeLows is { } before
            && impact.AfterLows is { } after)
        {
            var word = impact.Verdict == ImpactVerdict.Worse ? "dropped" : "rose";
            // For example, 4 and 4 gives "4 sessions each side", while 4 and 6 gives "4 sessions
            // before and 6 after". The :0 format rounds the lows to whole fps.
            var span = impact.BeforeSessions == impact.AfterSessions
                ? Invariant($"{impact.BeforeSessions} sessions each side")
                : Invariant($"{impact.BeforeSessions} sessions before and {impact.AfterSessions} after");
            return Invariant(
                $"Since {changeLabel}, your 1% lows in {gameName} {word} from {before:0} to {after:0} fps across {span}.");
        }

        return impact.Verdict switch
        {
            ImpactVerdict.NoDetectableChange => $"No measurable change in {gameName} since {changeLabel}.",
            ImpactVerdict.Confounded =>
                $"Can't tell whether {changeLabel} changed {gameName}: {ConfoundText(impact.ConfoundReason)} in the same weeks.",
            _ => $"Not enough sessions yet to measure {gameName} since {changeLabel}."
        };
    }

    /// <summary>
    /// A null or unrecognised reason gets the generic text.
    /// </summary>
    private static string ConfoundText(string? reason) => reason switch
    {
        GameUpdatedReason => "the game also updated",
        WindowsUpdatedReason => "Windows also updated",
        DriverChangedReason => "the driver changed again",
        StretchChangedReason => "your resolution changed",
        _ => "something else changed"
    };

    /// <summary>
    /// Formats numbers with the invariant culture, so the fps figures read the same under any user
    /// locale.
    /// </summary>
    private static string Invariant(FormattableString text) =>
        text.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// LowerIsBetter is false, so higher lows after the change count as an improvement.
    /// </summary>
    private static readonly EfficacyMetricDescriptor LowsMetric = new(
        Id: "one_percent_low_fps",
        MetricName: "1% low fps",
        Unit: "fps",
        LowerIsBetter: false);

    /// <summary>
    /// The with-expression copies the default options and changes only the per-side minimum.
    /// </summary>
    private static readonly EfficacyRunOptions Options = EfficacyRunOptions.Default with
    {
        MinimumSamplesPerSide = MinSessionsPerSide
    };
}
