using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using DravoLix.Core.Checkup;
using DravoLix.Core.GameLayer;
using DravoLix.Core.Measurement;

namespace DravoLix.Shell.ViewModels;

/// <summary>
/// The customer-facing wording for a <see cref="CheckupReport"/> (Doc 31).
/// This is a presentation concern, so it lives here rather than in Core.
/// </summary>
public static class CheckupText
{
    /// <summary>
    /// Formats one evidence value for display, rounded to a whole number with the invariant
    /// culture. A missing key shows "?" instead of throwing, so a finding with incomplete evidence
    /// still renders. For example, 143.6 shows as "144".
    /// </summary>
    private static string N(
        IReadOnlyDictionary<string, double> e,
        string key) =>
        !e.TryGetValue(key, out var value)
            ? "?"
            : Math.Round(value).ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// The headline for one finding. Written as the manual reads
    /// (Doc 31 §5.4) rather than as technician diagnoses.
    /// </summary>
    public static string Title(CheckupFinding f)
    {
        // Evidence keys are looked up per kind. A kind whose key is absent still gets its
        // headline, with "?" in place of the number.
        var e = f.Evidence;
        return f.Kind switch
        {
            CheckupFindingKind.RefreshBelowMonitorMax =>
                $"Your monitor can do {N(e, "displayMaxHz")} Hz. Windows is using {N(e, "displayHz")} Hz.",
            CheckupFindingKind.GpuBound => "Your graphics card is the limit",
            CheckupFindingKind.CpuBound => "The CPU side is holding you back",
            CheckupFindingKind.Stutter => "Frame-time spikes (stutter)",
            CheckupFindingKind.DisplayCapped => "Your monitor is the limit",
            CheckupFindingKind.SystemDriveHdd => "Windows runs from a hard drive",
            CheckupFindingKind.LowRam => $"{N(e, "ramGb")} GB of RAM",
            CheckupFindingKind.SingleStickRam => "One memory stick (single-channel)",
            _ => f.Kind.ToString(),
        };
    }

    /// <summary>
    /// One plain sentence of impact per finding (Doc 31, F3). Empty
    /// for a kind that has no sentence of its own.
    /// </summary>
    public static string Body(CheckupFinding f)
    {
        // Each kind reads its own evidence keys, for example gpuBusyPercent, onePercentLowFps and
        // goalFps for the bound kinds.
        var e = f.Evidence;
        return f.Kind switch
        {
            CheckupFindingKind.RefreshBelowMonitorMax =>
                "Free fix, takes a minute: Settings > System > Display > Advanced display, then choose " +
                N(e, "displayMaxHz") + " Hz.",
            CheckupFindingKind.GpuBound =>
                $"It was busy for {N(e, "gpuBusyPercent")}% of every frame. 1% lows: {N(e, "onePercentLowFps")} " +
                $"fps against your {N(e, "goalFps")} fps goal. " +
                "Lower the heaviest settings (shadows, volumetrics, ray tracing) or turn on upscaling (DLSS/FSR) first.",
            CheckupFindingKind.CpuBound =>
                $"Your graphics card was only busy for {N(e, "gpuBusyPercent")}% of each frame. The rest of " +
                $"the time it waited on the game. 1% lows: {N(e, "onePercentLowFps")} fps against your " +
                $"{N(e, "goalFps")} fps goal. This is where Windows fixes help most.",
            CheckupFindingKind.Stutter =>
                $"Your 1% lows ({N(e, "onePercentLowFps")} fps) sit far below your average " +
                $"({N(e, "avgFps")} fps). That gap is what stutter feels like.",
            CheckupFindingKind.DisplayCapped =>
                $"You're rendering {N(e, "avgFps")} fps on a {N(e, "displayHz")} Hz screen, so most of " +
                "those frames are never shown. A 144 Hz+ monitor turns them into smoothness.",
            CheckupFindingKind.SystemDriveHdd =>
                "Loading and in-game asset streaming stall on a hard drive. An SSD is the biggest single upgrade for this.",
            CheckupFindingKind.LowRam =>
                "Games and Windows together often need more than this. 16 GB is the comfortable minimum today.",
            CheckupFindingKind.SingleStickRam =>
                "One stick usually means single-channel memory, which can hold back 1% lows in CPU-heavy games. " +
                "A matching second stick fixes that.",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Unknown lanes get an empty label rather than the enum name.
    /// </summary>
    public static string LaneLabel(CheckupLane lane) =>
        lane switch
        {
            CheckupLane.FreeSetting => "Free fix",
            CheckupLane.Tweaks => "In your plan",
            CheckupLane.InGameSettings => "Game settings",
            CheckupLane.Hardware => "Hardware",
            _ => string.Empty,
        };

    /// <summary>
    /// Unknown hardware classes fall back to the enum name, so a new class still shows some label.
    /// </summary>
    public static string UpgradeLabel(HardwareClass upgrade) =>
        upgrade switch
        {
            HardwareClass.Monitor => "High-refresh monitor (144 Hz or faster)",
            HardwareClass.Gpu => "Faster graphics card",
            HardwareClass.Cpu => "Faster gaming CPU",
            HardwareClass.Ssd => "NVMe SSD for Windows and your games",
            HardwareClass.Ram => "Dual-channel RAM kit (2 sticks)",
            _ => upgrade.ToString(),
        };

    /// <summary>
    /// The plain-English headline for the result card (Doc 31, F5).
    /// Anchored on 1% lows against the goal, which is what the customer
    /// asked the question of (Doc 31 §7).
    /// </summary>
    public static (string Headline, string Sentence) Verdict(CheckupReport report, string? gameName)
    {
        // Once an after-fix run has been analysed, the verdict describes that run. Otherwise it
        // describes the baseline. The analysis and the window must come from the same run, or the
        // lows quoted would not match the findings.
        var analysis = report.AfterAnalysis ?? report.Analysis;
        var window = report.AfterAnalysis is not null ? report.After : report.Baseline;

        // Without a measurement there are no lows to quote, so every later branch needs both a
        // measured analysis and a capture window.
        if (!analysis.Measured || window is null)
        {
            return (
                "Here's what we can see without a measurement",
                "Measure a game to find out what's actually holding this PC back.");
        }

        var lows = Math.Round(window.OnePercentLowFps).ToString("0", CultureInfo.InvariantCulture);
        // An empty string when no game name is known, so the sentence still reads correctly
        // without one.
        var where = gameName is null ? string.Empty : " in " + gameName;

        // A met goal wins over any findings, so a PC that reaches its goal is never headlined with
        // a bottleneck.
        if (analysis.GoalMet)
        {
            return (
                "You're hitting your goal",
                $"1% lows of {lows} fps{where}, against your {report.GoalFps} fps goal.");
        }

        // The card leads with the finding whose kind matches the primary bottleneck. If no finding
        // has that kind, top is null and the limit or no-single-bottleneck wording below is used.
        var top = analysis.Findings.FirstOrDefault(f => f.Kind == analysis.PrimaryBottleneck);

        // No primary bottleneck, but the frame rate sat at a limit: say that,
        // because it is why the graphics card was idle (Doc 31 §5.8).
        if (top is null && analysis.LimitFps is double limit)
        {
            var avg = Math.Round(window.AverageFps);
            return (
                "You're running at your frame-rate limit",
                $"Averaging {avg.ToString("0", CultureInfo.InvariantCulture)} fps against a " +
                $"{Math.Round(limit).ToString("0", CultureInfo.InvariantCulture)} fps limit, " +
                $"with 1% lows of {lows} fps{where}.");
        }

        // Reached only when there is no primary finding and no limit was detected.
        if (top is null)
        {
            return (
                "No single bottleneck",
                $"1% lows of {lows} fps{where}, against your {report.GoalFps} fps goal. The " +
                "GPU and CPU were both partly loaded.");
        }

        return (
            Title(top),
            $"1% lows of {lows} fps{where}, against your {report.GoalFps} fps goal.");
    }

    /// <summary>
    /// An honest note on the reported concern (Doc 31, §7.1).
    /// Input lag gets no number from a frame-rate capture and does
    /// not pretend to; stutter gets a direct answer, including when
    /// the run did not show it.
    /// </summary>
    public static string ConcernNote(CheckupReport report)
    {
        // Picks the run the same way Verdict does, so the note and the headline always talk about
        // the same capture.
        var analysis = report.AfterAnalysis ?? report.Analysis;
        var window = report.AfterAnalysis is not null ? report.After : report.Baseline;
        // Normalize gives null when there is no recognised concern, and then the note is empty.
        // Any normalised value other than "stutter" or "lowfps" falls through to the input-lag
        // wording.
        var concern = CheckupConcern.Normalize(report.Concern);
        if (concern is null)
        {
            return string.Empty;
        }

        // A set of kinds, so the stutter check is a lookup however many findings there are.
        var kinds = analysis.Findings.Select(f => f.Kind).ToHashSet();

        switch (concern)
        {
            case "stutter":
                // With no measurement nothing can be said about stutter either way, so the
                // customer is asked to measure.
                if (!analysis.Measured || window is null)
                {
                    return
                        "You said stutter bothers you. A measurement is what shows it, so measure a game " +
                        "to see.";
                }

                // A run without a stutter finding does not rule stutter out. Short hitches can
                // fall outside a 60-second capture.
                if (!kinds.Contains(CheckupFindingKind.Stutter))
                {
                    return
                        "You said stutter bothers you. This run didn't show big dips, though a hitch that " +
                        "lasts a moment can slip past a 60-second capture. If it still happens, measure a " +
                        "longer stretch of play.";
                }

                return "You said stutter bothers you. The dips below are it.";

            case "lowfps":
                if (analysis.GoalMet)
                {
                    return "You said low fps bothers you. In this run your 1% lows reached your goal.";
                }

                return
                    "You said low fps bothers you. The limit and the fixes that address it are listed first.";
        }

        return
            "You said input lag bothers you. A frame-rate capture can't measure input lag itself, so nothing " +
            "here is a latency number. The fixes that most often help it are listed first, and a higher refresh " +
            "rate helps too.";
    }

    /// <summary>
    /// The goal sentence: states whether it was your cap or the
    /// refresh rate, because the two chips should not look identical
    /// once one is selected and the other is not.
    /// </summary>
    public static string GoalLine(CheckupReport report)
    {
        // Falls back to the current refresh when the maximum is unknown (0). If both are 0,
        // refresh stays 0 and is never named as the goal's basis.
        var refresh = report.Profile.DisplayMaxHz > 0
            ? report.Profile.DisplayMaxHz
            : report.Profile.DisplayHz;

        var goal = report.GoalFps.ToString(CultureInfo.InvariantCulture);
        // The user's cap is checked first. When the cap and the refresh rate are the same number,
        // the goal is credited to the cap.
        if (report.CapFps is { } cap && report.GoalFps == cap)
        {
            return $"Goal: {goal} fps, the cap you set.";
        }

        if (refresh > 0 && report.GoalFps == refresh)
        {
            return $"Goal: {goal} fps, your monitor's refresh rate.";
        }

        return $"Goal: {goal} fps.";
    }

    /// <summary>
    /// Makes a frame-rate limit visible when it explains an idle
    /// GPU (Doc 31 §5.8). Empty unless the run was measured, missed
    /// the goal and sat at a limit; the note names where the limit
    /// comes from and says how to take a cap off rather than treating
    /// it as a hardware verdict.
    /// </summary>
    public static string LimitNote(CheckupReport report)
    {
        // Uses the after-fix analysis when there is one, to match Verdict and ConcernNote.
        var analysis = report.AfterAnalysis ?? report.Analysis;

        // Empty unless the run was measured, missed the goal and has a detected limit. A run that
        // reaches its goal needs no explanation for an idle GPU.
        if (!analysis.Measured || analysis.GoalMet || analysis.LimitFps is not { } limit)
        {
            return string.Empty;
        }

        var limitText = Math.Round(limit).ToString("0", CultureInfo.InvariantCulture);
        // LimitIsUserCap decides the wording. Any limit that is not a user cap is described as the
        // monitor's refresh rate.
        var source = analysis.LimitIsUserCap ? "the cap you set" : "your monitor's refresh rate";

        return
            $"The average is right at {limitText} fps ({source}). That limit paces every frame, so an " +
            "idle graphics card here isn't a sign the CPU is holding you back. " +
            "What's left to look at is the dips below it. If you don't want a cap, remove it in the " +
            "game or driver and measure again.";
    }

    /// <summary>
    /// The "measured on this PC" provenance line (Doc 31, F6). Empty
    /// until there is a measurement time to report.
    /// </summary>
    public static string MeasuredLine(string? gameName, DateTimeOffset? at)
    {
        if (at is null)
        {
            return string.Empty;
        }

        // The "d" short-date format follows the current culture and local time zone, unlike the
        // invariant formatting used for fps values.
        var when = at.Value.LocalDateTime.ToString("d");
        var where = gameName is null ? string.Empty : ", in " + gameName;
        return $"Measured on this PC{where}, on {when}.";
    }

    /// <summary>
    /// A short, HONEST headline for the result (Doc 31, F5): a number,
    /// in words. Never a claim the numbers do not back.
    /// </summary>
    public static string Result(CheckupResult result)
    {
        // The before→after headline is shown only when both 1% lows exist. Otherwise the
        // explanation stands alone, so no number is shown that was not measured.
        if (result.BeforeOnePercentLowFps is not { } before
            || result.AfterOnePercentLowFps is not { } after)
        {
            return result.Explanation;
        }

        // Whole fps on both sides, for example 58.4 and 71.6 show as "58 → 72 fps".
        return $"1% lows: {before:0} → {after:0} fps. {result.Explanation}";
    }
}

/// <summary>
/// One game the customer can measure, normalised whether it came
/// from Steam's library or from a process that is running (Doc 31, F2).
/// </summary>
public sealed record CheckupGameOption(
    string Label,
    KnownGame Game,
    string? ExeName = null,
    string? ExePath = null,
    bool IsRunning = false);

/// <summary>
/// A selectable concern chip (Doc 31, F2): an id and its label.
/// Plain data plus an observable selection flag.
/// </summary>
public sealed partial class ConcernChip : ObservableObject
{
    public ConcernChip(string id, string label)
    {
        Id = id;
        Label = label;
    }

    public string Id { get; }

    public string Label { get; }

    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>
/// One tile in the "what this PC has" grid (Doc 31, F2): the machine
/// detected exactly, with nothing for the customer to type.
/// </summary>
public sealed record PcTile(string Label, string Value, string Detail);

/// <summary>
/// A frame-rate goal for the analysis card (Doc 31, F4): either the
/// capture-rate cap or the panel's refresh. Names the number and its
/// basis, because "goal" means something different to the analysis.
/// </summary>
public sealed partial class GoalChip : ObservableObject
{
    public GoalChip(int fps, string caption)
    {
        Fps = fps;
        Caption = caption;
    }

    public int Fps { get; }

    public string Caption { get; }

    /// <summary>
    /// The label is derived from Fps, so it cannot drift from the number the analysis uses.
    /// </summary>
    public string Label => $"{Fps} fps";

    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>
/// One finding card (Doc 31, F5). Carries its lane, because a
/// free software fix and a hardware suggestion look nothing alike.
/// </summary>
public sealed record CheckupFindingRow(
    string Title,
    string Body,
    string Lane,
    bool IsFreeFix);
