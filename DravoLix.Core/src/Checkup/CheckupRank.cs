namespace DravoLix.Core.Checkup;

/// <summary>
/// A designed rank derived from a checkup's measured 1%-low FPS ratio (SRS §5.6) — "Beat the FPS you
/// paid for", re-anchored from a raw FPS delta to a ratio so it stays comparable across monitors and
/// GPUs.
/// </summary>
public sealed record CheckupRank(int Tier, string Name, int Score)
{
    /// <summary>Display label, e.g. "Tier 2 · Excellent".</summary>
    public string Label => $"Tier {Tier} · {Name}";
}

/// <summary>
/// Pure mapping from a <see cref="Measurement.FrameCaptureSummary"/> + goal FPS to a <see cref="CheckupRank"/>.
/// No I/O, no clock — the same capture and goal always yield the same rank.
/// </summary>
public static class CheckupRanker
{
    /// <summary>1%-low ratio at which the goal FPS is fully reached.</summary>
    public const double Tier1Ratio = 1.00;

    /// <summary>Lowest ratio for Tier 2.</summary>
    public const double Tier2Ratio = 0.85;

    /// <summary>Lowest ratio for Tier 3.</summary>
    public const double Tier3Ratio = 0.65;

    /// <summary>Lowest ratio for Tier 4; anything below is Tier 5.</summary>
    public const double Tier4Ratio = 0.45;

    /// <summary>
    /// Ranks a single capture against <paramref name="goalFps"/>: <c>ratio = OnePercentLowFps / goalFps</c>,
    /// mapped to Tier 1–5; the score is the ratio clamped to [0, 1] as a percentage. Returns null when the
    /// capture is unavailable or the goal is non-positive — there is no honest rank without a measured value
    /// and an explicit target.
    /// </summary>
    public static CheckupRank? Rank(Measurement.FrameCaptureSummary? capture, int goalFps)
    {
        // The negated comparison also rejects a NaN 1%-low, which would slip past a plain "<= 0"
        // test.
        if (capture is null || !capture.IsAvailable || !(capture.OnePercentLowFps > 0) || goalFps <= 0)
            return null;

        // This is floating-point division, so 50 / 60 gives about 0.833 rather than 0.
        var raw = capture.OnePercentLowFps / goalFps;
        // The clamp only caps the score at 100. The tier below uses the unclamped ratio.
        var ratio = Math.Clamp(raw, 0.0, 1.0);
        // Example: 51 FPS against a 60 goal gives 0.85, which is score 85 and Tier 2. 75 against
        // 60 gives 1.25, which is score 100 and Tier 1.
        var score = (int)Math.Round(ratio * 100);

        // Each threshold is inclusive at its lower bound. An exact 0.45 is Tier 4, and anything
        // just below it is Tier 5.
        var tier = raw >= Tier1Ratio ? 1 : raw >= Tier2Ratio ? 2 : raw >= Tier3Ratio ? 3 : raw >= Tier4Ratio ? 4 : 5;
        return new CheckupRank(tier, NameOf(tier), score);
    }

    /// <summary>
    /// Current rank: the post-tweak capture when one exists with its analysis (the AFTER window), otherwise
    /// the baseline (the BEFORE window).
    /// </summary>
    public static CheckupRank? Current(CheckupReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        // The after capture counts only if it is available and its analysis exists. Otherwise the
        // baseline is ranked, which may still return null.
        return Rank(report.After is { IsAvailable: true } && report.AfterAnalysis is not null
            ? report.After : report.Baseline, report.GoalFps);
    }

    /// <summary>Rank of the pre-tweak baseline, or null when the baseline capture is unavailable or there is no goal.</summary>
    public static CheckupRank? Before(CheckupReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        return Rank(report.Baseline, report.GoalFps);
    }

    /// <summary>Display name for a rank tier (1–5) per SRS §5.6.</summary>
    public static string NameOf(int tier) => tier switch
    {
        1 => "Elite",
        2 => "Excellent",
        3 => "Solid",
        4 => "Needs work",
        _ => "Struggling",
    };
}
