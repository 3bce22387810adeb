using DravoLix.Core.TweakEngine;

namespace DravoLix.Core.Efficacy;

/// <summary>
/// What a measurement pass decided, and enough of the evidence to show your working.
///
/// Two things the old <c>TweakImpact</c> did badly are handled deliberately here:
/// it always carried a a single <c>Delta</c> with no way to say <i>no change</i> or
/// <i>don't know</i>, and "Live Measurements" re-read the <i>current</i> value and
/// compared it to itself - a timestamp the user could mistake for a measurement.
///
/// <para>
/// A refused measurement (<see cref="EfficacyVerdict.Inconclusive"/>) carries no
/// numbers at all. That is the point: a refusal stops anyone reading stale,
/// meaningless figures as if they meant something.
/// </para>
/// </summary>
public sealed record EfficacyResult(
    string TweakId,
    EfficacyMetricDescriptor Metric,
    EfficacyVerdict Verdict,
    EfficacyInconclusiveReason Reason,
    EfficacyDesign Design,
    EfficacySampleSet Before,
    EfficacySampleSet After,
    EfficacyStatistics.TTestResult? Comparison,
    RunContamination Contamination,
    string Explanation,
    DateTimeOffset CompletedAtUtc)
{
    /// <summary>True if there are real numbers to report. Inconclusive results have none.</summary>
    public bool HasReportableNumber => Verdict
        is EfficacyVerdict.Improvement or EfficacyVerdict.Neutral or EfficacyVerdict.Regression;

    /// <summary>
    /// Mean difference as a fraction of the baseline mean, for displaying as a
    /// percentage. Null where it would not be meaningful (no baseline, or a
    /// metric that can legitimately be zero).
    /// </summary>
    public double? RelativeChange =>
        HasReportableNumber && Comparison is not null
        && Before.HasData && Before.Mean != 0
        && double.IsFinite(Before.Mean)
            ? Comparison.MeanDifference / Math.Abs(Before.Mean)
            : null;

    /// <summary>
    /// Bridges to the existing <see cref="TweakImpact"/> shape so this result can
    /// flow through filtering, the UI and audit export without special-casing.
    /// Only populated for a reportable result; a refused measurement produces no
    /// <c>TweakImpact</c> at all rather than one carrying a meaningless zero.
    /// </summary>
    public TweakImpact? ToTweakImpact()
    {
        // Checks the sample sets as well as the verdict, so a side with no samples never lends its
        // mean to a TweakImpact, even under a reportable verdict.
        if (!HasReportableNumber || !Before.HasData || !After.HasData)
        {
            return null;
        }

        // Carries the two raw means, not the comparison. For the interleaved design these are the
        // means of the off and on blocks, not the mean of the paired differences.
        return new TweakImpact(
            Metric.MetricName,
            Before.Mean,
            After.Mean,
            Metric.Unit,
            Explanation);
    }

    /// <summary>
    /// NotMeasured is not reportable, so RelativeChange and ToTweakImpact both give null. The
    /// Sequential design is recorded here although no run took place.
    /// </summary>
    public static EfficacyResult NeverRun(string tweakId, EfficacyMetricDescriptor metric, DateTimeOffset atUtc)
        => new(
            tweakId,
            metric,
            EfficacyVerdict.NotMeasured,
            EfficacyInconclusiveReason.None,
            EfficacyDesign.Sequential,
            EfficacySampleSet.Empty,
            EfficacySampleSet.Empty,
            null,
            RunContamination.Clean,
            "This tweak has not been measured on this machine yet.",
            atUtc);

    /// <summary>
    /// The verdict comes from the caller, but Comparison is always null, so RelativeChange stays
    /// null even when a reportable verdict is passed.
    /// </summary>
    public static EfficacyResult Refused(
        string tweakId,
        EfficacyMetricDescriptor metric,
        EfficacyVerdict verdict,
        EfficacyInconclusiveReason reason,
        EfficacyDesign design,
        EfficacySampleSet before,
        EfficacySampleSet after,
        RunContamination contamination,
        string explanation,
        DateTimeOffset completedAtUtc)
        => new(
            tweakId,
            metric,
            verdict,
            reason,
            design,
            before,
            after,
            Comparison: null,
            contamination,
            explanation,
            completedAtUtc);
}
