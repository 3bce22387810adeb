namespace DravoLix.Core.Efficacy;

/// <summary>
/// Whether a completed paired run should be treated as a clean comparison, based on how the
/// machine's context and the measurement noise changed between the baseline and follow-up
/// halves.
/// </summary>
/// <param name="IsContaminated"><c>true</c> when at least one contamination reason fired.</param>
/// <param name="Reasons">One sentence per fired reason, suitable for showing a user directly.</param>
public sealed record RunContamination(bool IsContaminated, IReadOnlyList<string> Reasons)
{
    /// <summary>A run for which no contamination reason fired.</summary>
    public static RunContamination Clean { get; } = new(false, Array.Empty<string>());

    /// <summary>
    /// An empty list maps to the shared Clean instance. This makes IsContaminated true exactly when
    /// at least one reason exists.
    /// </summary>
    public static RunContamination From(IReadOnlyList<string> reasons) =>
        reasons.Count > 0 ? new RunContamination(true, reasons) : Clean;

    /// <summary>
    /// Evaluates the environment-drift rules and the noisiness rule together. Checks are
    /// evaluated in a fixed order (environment drift, then elapsed-time drift, then
    /// variance) so the resulting reason list is deterministic.
    /// </summary>
    /// <param name="before">Environment snapshot taken at the baseline measurement.</param>
    /// <param name="after">Environment snapshot taken at the follow-up measurement.</param>
    /// <param name="applyGap">
    /// How much time passed between the two measurements. Callers that don't track this
    /// should pass <see cref="TimeSpan.Zero"/> (always within limits).
    /// </param>
    /// <param name="beforeSamples">Frametime distribution collected during the baseline window.</param>
    /// <param name="afterSamples">Frametime distribution collected during the follow-up window.</param>
    /// <param name="options">Thresholds, including the limits for each rule.</param>
    public static RunContamination Evaluate(
        RunEnvironmentSnapshot? before,
        RunEnvironmentSnapshot? after,
        TimeSpan applyGap,
        EfficacySampleSet beforeSamples,
        EfficacySampleSet afterSamples,
        EfficacyRunOptions options)
    {
        // Reasons are appended in check order, and callers see them in that order.
        var reasons = new List<string>();

        // The environment rules need both snapshots. If either is null, only the gap and variance
        // rules can fire.
        if (before is not null && after is not null)
        {
            // Ordinal and case-insensitive, so "Game.exe" and "game.exe" match. Null and empty
            // string do not match, even though Describe prints both as "none".
            if (!string.Equals(before.ForegroundProcessName, after.ForegroundProcessName, StringComparison.OrdinalIgnoreCase))
            {
                reasons.Add(
                    $"The foreground application changed during the run " +
                    $"('{Describe(before.ForegroundProcessName)}' → '{Describe(after.ForegroundProcessName)}'), " +
                    "so the two halves were not measured under the same load.");
            }

            if (!string.Equals(before.ActiveGameExe, after.ActiveGameExe, StringComparison.OrdinalIgnoreCase))
            {
                reasons.Add(
                    $"A game started or exited during the run " +
                    $"('{Describe(before.ActiveGameExe)}' → '{Describe(after.ActiveGameExe)}').");
            }

            if (before.IsOnBattery != after.IsOnBattery)
            {
                reasons.Add(
                    "The power source changed (battery ↔ mains) during the run, which changes CPU " +
                    "behaviour independently of the tweak.");
            }

            if (before.ProcessorCount != after.ProcessorCount)
            {
                reasons.Add(
                    $"The visible processor count changed during the run " +
                    $"({before.ProcessorCount} → {after.ProcessorCount}).");
            }
        }

        // Strictly greater, so a gap exactly at the limit passes. TimeSpan.Zero never exceeds a
        // non-negative limit.
        if (applyGap > options.MaxApplyGap)
        {
            reasons.Add(
                $"Too long elapsed between the baseline and the follow-up measurement " +
                $"({applyGap.TotalMinutes:F1} min, limit {options.MaxApplyGap.TotalMinutes:F1} min) — " +
                "the machine's condition may have drifted for reasons unrelated to the tweak.");
        }

        // A standard deviation needs at least two samples per half. With fewer samples in either
        // half, the noise rule is skipped.
        if (beforeSamples.Count >= 2 && afterSamples.Count >= 2)
        {
            var beforeVariance = beforeSamples.StandardDeviation * beforeSamples.StandardDeviation;
            var afterVariance = afterSamples.StandardDeviation * afterSamples.StandardDeviation;

            // Sorting by size keeps the ratio at or above 1 and independent of which half was
            // noisier. For example, variances 4 and 25 give 6.25 either way round.
            var smaller = Math.Min(beforeVariance, afterVariance);
            var larger = Math.Max(beforeVariance, afterVariance);

            // smaller > 0 avoids dividing by zero when one half had constant samples. IsFinite
            // rejects a ratio that overflows to infinity. A ratio equal to the limit passes.
            if (smaller > 0 && double.IsFinite(larger / smaller) && larger / smaller > options.MaxVarianceRatio)
            {
                reasons.Add(
                    $"The measurement was far noisier in one half than the other (variance ratio " +
                    $"{larger / smaller:F1}×, limit {options.MaxVarianceRatio:F1}×), which usually means " +
                    "something else on the machine changed mid-run.");
            }
        }

        return From(reasons);
    }

    private static string Describe(string? value) =>
        string.IsNullOrEmpty(value) ? "none" : value;
}
