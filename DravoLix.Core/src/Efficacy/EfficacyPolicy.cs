namespace DravoLix.Core.Efficacy;

/// <summary>
/// Turns the samples of a run into a verdict under <see cref="EfficacyRunOptions"/>. It refuses
/// (<see cref="EfficacyVerdict.Inconclusive"/>) rather than guess: too few samples, a contaminated
/// run or too much noise give no numbers at all. A change is only called an improvement or a
/// regression when it is significant and clears both effect floors; anything less is
/// <see cref="EfficacyVerdict.Neutral"/>.
/// </summary>
public static class EfficacyPolicy
{
    /// <summary>
    /// Judges one run. Rules apply in order: no readings at all (not measured), too few valid
    /// readings a side, contamination (unless the options allow it), noise, then the effect.
    /// </summary>
    /// <param name="tweakId">What was measured (a tweak id, or e.g. "job.stutter").</param>
    /// <param name="metric">The metric and which way is better.</param>
    /// <param name="design">How the samples were taken.</param>
    /// <param name="before">Baseline ("off") readings.</param>
    /// <param name="after">Follow-up ("on") readings.</param>
    /// <param name="pairedDifferences">On − off per complete block for the interleaved design; null for sequential.</param>
    /// <param name="contamination">What went wrong in the run, if anything.</param>
    /// <param name="options">The thresholds.</param>
    /// <param name="explanationOverride">A sentence that replaces the generated explanation.</param>
    /// <param name="completedAtUtc">When the run ended.</param>
    public static EfficacyResult Evaluate(
        string tweakId,
        EfficacyMetricDescriptor metric,
        EfficacyDesign design,
        EfficacySampleSet before,
        EfficacySampleSet after,
        IReadOnlyList<double>? pairedDifferences,
        RunContamination contamination,
        EfficacyRunOptions options,
        string? explanationOverride,
        DateTimeOffset completedAtUtc)
    {
        EfficacyResult Refuse(EfficacyVerdict verdict, EfficacyInconclusiveReason reason, string explanation) =>
            EfficacyResult.Refused(tweakId, metric, verdict, reason, design, before, after, contamination,
                explanationOverride ?? explanation, completedAtUtc);

        if (!before.HasData && !after.HasData)
        {
            return Refuse(EfficacyVerdict.NotMeasured, EfficacyInconclusiveReason.MetricUnavailable,
                "Not measured - the metric gave no readings.");
        }

        bool paired = design == EfficacyDesign.InterleavedPaired && pairedDifferences is not null;
        int perSide = paired
            ? pairedDifferences!.Count(double.IsFinite)
            : Math.Min(before.Count, after.Count);
        if (perSide < Math.Max(2, options.MinimumSamplesPerSide))
        {
            return Refuse(EfficacyVerdict.Inconclusive, EfficacyInconclusiveReason.TooFewSamples,
                $"No result - only {perSide} usable reading(s) per side; at least {options.MinimumSamplesPerSide} are needed.");
        }

        if (contamination.IsContaminated && !options.AllowContaminatedRuns)
        {
            return Refuse(EfficacyVerdict.Inconclusive, EfficacyInconclusiveReason.Contaminated,
                "No result - the run was not a fair comparison. " + string.Join(" ", contamination.Reasons));
        }

        var test = (paired
            ? EfficacyStatistics.Paired(pairedDifferences!)
            : EfficacyStatistics.Welch(before, after))!;

        double baseline = Math.Abs(before.Mean);
        // Relative to the baseline; a baseline of zero has no relative scale, so only the
        // absolute floor can judge it.
        bool hasScale = baseline > 0 && double.IsFinite(baseline);
        if (hasScale && test.StandardError / baseline > options.MaxRelativeStandardError)
        {
            return Refuse(EfficacyVerdict.Inconclusive, EfficacyInconclusiveReason.TooNoisy,
                $"No result - the readings varied too much ({test.StandardError / baseline:P0} standard error) to tell a change from noise.");
        }

        double difference = test.MeanDifference;
        bool clearsFloors = Math.Abs(difference) >= options.MinimumAbsoluteEffect
            && (!hasScale || Math.Abs(difference) / baseline >= options.MinimumRelativeEffect);
        bool significant = test.PValue < 1 - options.ConfidenceLevel;

        EfficacyVerdict verdict = !(clearsFloors && significant)
            ? EfficacyVerdict.Neutral
            : (difference < 0) == metric.LowerIsBetter
                ? EfficacyVerdict.Improvement
                : EfficacyVerdict.Regression;

        string change = $"{metric.MetricName}: {before.Mean:F1} → {after.Mean:F1} {metric.Unit}";
        string explanation = verdict switch
        {
            EfficacyVerdict.Improvement => $"{change} - a real improvement, measured on this PC.",
            EfficacyVerdict.Regression => $"{change} - it got worse, measured on this PC.",
            _ => $"{change} - no difference beyond normal variation.",
        };
        if (contamination.IsContaminated)
        {
            explanation += " Treat with care: " + string.Join(" ", contamination.Reasons);
        }

        return new EfficacyResult(
            tweakId,
            metric,
            verdict,
            EfficacyInconclusiveReason.None,
            design,
            before,
            after,
            test,
            contamination,
            explanationOverride ?? explanation,
            completedAtUtc);
    }
}
