/*
 * Tests the efficacy pipeline at three levels. EfficacyPolicy.Evaluate turns two sample sets into
 * a verdict and reason, EfficacyStatistics is checked against fixed Welch t-test numbers, and
 * EfficacyRunner drives a fake tweak and metric source end to end. The runner test covers the
 * sequential design and the interleaved paired design, from both starting states of the tweak.
 */
using DravoLix.Core.Efficacy;

namespace DravoLix.Tests.Jobs;

public sealed class EfficacyTests
{
    /// <summary>
    /// Lower is better, so a drop from before to after counts as an improvement.
    /// </summary>
    private static readonly EfficacyMetricDescriptor FrameTime = new("frame-time-p99-ms", "Frame time", "ms", LowerIsBetter: true);

    /// <summary>n readings around <paramref name="mean"/>, alternating ± <paramref name="spread"/>.</summary>
    internal static double[] Around(double mean, double spread, int n) =>
        Enumerable.Range(0, n).Select(i => mean + (i % 2 == 0 ? spread : -spread) * (1 + i % 3) / 3).ToArray();

    /// <summary>
    /// Around(m, s, n) swings around m by s/3, 2s/3 or s on alternating sides (i=0 gives m+s/3, i=1
    /// gives m-2s/3, i=2 gives m+s), so a spread of 1 keeps the readings within 19 to 21 around 20.
    /// A spread of 30 buries a 5 ms shift in noise, five readings a side are too few, and empty
    /// sets mean the metric was never read.
    /// </summary>
    public static TheoryData<double[], double[], bool, EfficacyVerdict, EfficacyInconclusiveReason> Runs => new()
    {
        { Around(20, 1, 20), Around(15, 1, 20), false, EfficacyVerdict.Improvement, EfficacyInconclusiveReason.None },
        { Around(15, 1, 20), Around(20, 1, 20), false, EfficacyVerdict.Regression, EfficacyInconclusiveReason.None },
        { Around(20, 1, 20), Around(20.1, 1, 20), false, EfficacyVerdict.Neutral, EfficacyInconclusiveReason.None },
        { Around(20, 1, 5), Around(15, 1, 5), false, EfficacyVerdict.Inconclusive, EfficacyInconclusiveReason.TooFewSamples },
        { Around(20, 1, 20), Around(15, 1, 20), true, EfficacyVerdict.Inconclusive, EfficacyInconclusiveReason.Contaminated },
        { Around(20, 30, 20), Around(15, 30, 20), false, EfficacyVerdict.Inconclusive, EfficacyInconclusiveReason.TooNoisy },
        { Array.Empty<double>(), Array.Empty<double>(), false, EfficacyVerdict.NotMeasured, EfficacyInconclusiveReason.MetricUnavailable },
    };

    [Theory]
    [MemberData(nameof(Runs))]
    public void Policy_gives_the_verdict_its_rules_define(
        double[] before, double[] after, bool contaminated, EfficacyVerdict verdict, EfficacyInconclusiveReason reason)
    {
        // Sequential runs carry no paired differences, so null is passed for them.
        var result = EfficacyPolicy.Evaluate(
            "test", FrameTime, EfficacyDesign.Sequential,
            EfficacySampleSet.From(before), EfficacySampleSet.From(after),
            pairedDifferences: null,
            contaminated ? RunContamination.From(new[] { "The game was minimised." }) : RunContamination.Clean,
            EfficacyRunOptions.Default,
            explanationOverride: null,
            DateTimeOffset.UtcNow);

        Assert.Equal(verdict, result.Verdict);
        Assert.Equal(reason, result.Reason);
        // A comparison object is present exactly when the result has a number worth reporting.
        Assert.Equal(result.HasReportableNumber, result.Comparison is not null);
    }

    [Fact]
    public void Welch_test_matches_the_reference_values()
    {
        var test = EfficacyStatistics.Welch(
            EfficacySampleSet.From(new double[] { 1, 2, 3, 4, 5 }),
            EfficacySampleSet.From(new double[] { 2, 4, 6, 8, 10 }))!;

        // The mean difference is second minus first, 6 - 3 = 3. Variances of 2.5 and 10 give a
        // standard error of sqrt(2.5/5 + 10/5) ≈ 1.5811, so t = 3 / 1.5811 ≈ 1.8974.
        Assert.Equal(3, test.MeanDifference, 9);
        Assert.Equal(1.897367, test.TStatistic, 5);
        // The Welch–Satterthwaite degrees of freedom are (0.5 + 2)² / (0.5²/4 + 2²/4) = 6.25 /
        // 1.0625 ≈ 5.882.
        Assert.Equal(5.882353, test.DegreesOfFreedom, 5);
        Assert.Equal(0.107531, test.PValue, 4);
        // 2.228139 is the two-sided 95% critical value of Student's t at 10 degrees of freedom, so
        // the CDF there must be 0.975.
        Assert.Equal(0.975, EfficacyStatistics.StudentTCdf(2.228139, 10), 5);
    }

    [Theory]
    [InlineData(EfficacyDesign.Sequential, false, true)]
    [InlineData(EfficacyDesign.InterleavedPaired, false, false)]
    [InlineData(EfficacyDesign.InterleavedPaired, true, true)]
    public async Task Runner_measures_a_tweak_that_helps(EfficacyDesign design, bool startedApplied, bool endsApplied)
    {
        var tweak = new FakeTweak("latency.game-dvr", startedApplied);
        // The metric reads 15 while the tweak is applied and 20 otherwise, which the runner can
        // only see by toggling the tweak.
        var source = new FakeMetricSource(() => tweak.Applied ? 15 : 20);

        var result = await new EfficacyRunner(source).RunAsync(tweak, design: design);

        Assert.Equal(EfficacyVerdict.Improvement, result.Verdict);
        // (15 - 20) / 20 = -0.25. The source's ±0.2 jitter keeps the result inside the -0.3 to
        // -0.2 range.
        Assert.InRange(result.RelativeChange!.Value, -0.3, -0.2);
        // The interleaved design leaves the tweak in the state it started in, while the sequential
        // design leaves it applied.
        Assert.Equal(endsApplied, tweak.Applied);
        Assert.True(source.Stopped);
    }
}
