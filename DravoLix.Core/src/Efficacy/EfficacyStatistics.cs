namespace DravoLix.Core.Efficacy;

/// <summary>
/// The t-tests behind an efficacy verdict: Welch's test for two independent sides and the
/// one-sample test of paired differences, with the Student t distribution they need.
/// </summary>
public static class EfficacyStatistics
{
    /// <summary>The comparison of "after" against "before" (after − before).</summary>
    /// <param name="MeanDifference">Mean of after minus mean of before (or mean paired difference).</param>
    /// <param name="StandardError">Standard error of <paramref name="MeanDifference"/>.</param>
    /// <param name="DegreesOfFreedom">Degrees of freedom of the t statistic.</param>
    /// <param name="TStatistic">MeanDifference / StandardError.</param>
    /// <param name="PValue">Two-sided p-value.</param>
    public sealed record TTestResult(
        double MeanDifference,
        double StandardError,
        double DegreesOfFreedom,
        double TStatistic,
        double PValue);

    /// <summary>Welch's unequal-variance t-test of after − before; null with fewer than two valid readings a side.</summary>
    public static TTestResult? Welch(EfficacySampleSet before, EfficacySampleSet after)
    {
        if (before.Count < 2 || after.Count < 2)
        {
            return null;
        }

        double vb = before.StandardDeviation * before.StandardDeviation / before.Count;
        double va = after.StandardDeviation * after.StandardDeviation / after.Count;
        double se = Math.Sqrt(vb + va);
        // Welch–Satterthwaite; with both sides constant there is no spread to weigh, so the
        // smaller side's n − 1 stands in.
        double df = se > 0
            ? (vb + va) * (vb + va) / (vb * vb / (before.Count - 1) + va * va / (after.Count - 1))
            : Math.Min(before.Count, after.Count) - 1;
        return Build(after.Mean - before.Mean, se, df);
    }

    /// <summary>One-sample t-test of the paired differences against zero; null with fewer than two.</summary>
    public static TTestResult? Paired(IReadOnlyList<double> differences)
    {
        var valid = differences.Where(double.IsFinite).ToArray();
        if (valid.Length < 2)
        {
            return null;
        }

        double mean = valid.Average();
        double sd = Math.Sqrt(valid.Sum(d => (d - mean) * (d - mean)) / (valid.Length - 1));
        return Build(mean, sd / Math.Sqrt(valid.Length), valid.Length - 1);
    }

    private static TTestResult Build(double difference, double se, double df)
    {
        if (se <= 0)
        {
            // No spread at all: any difference is exact, and none is certainly none.
            return new TTestResult(
                difference, 0, df,
                difference == 0 ? 0 : Math.CopySign(double.PositiveInfinity, difference),
                difference == 0 ? 1 : 0);
        }

        double t = difference / se;
        double p = 2 * (1 - StudentTCdf(Math.Abs(t), df));
        return new TTestResult(difference, se, df, t, Math.Clamp(p, 0, 1));
    }

    /// <summary>P(T ≤ t) for Student's t with <paramref name="df"/> degrees of freedom.</summary>
    public static double StudentTCdf(double t, double df)
    {
        double x = df / (df + t * t);
        double tail = 0.5 * RegularizedIncompleteBeta(df / 2, 0.5, x);
        return t >= 0 ? 1 - tail : tail;
    }

    /// <summary>I_x(a, b), by the continued fraction (modified Lentz).</summary>
    private static double RegularizedIncompleteBeta(double a, double b, double x)
    {
        if (x <= 0)
        {
            return 0;
        }

        if (x >= 1)
        {
            return 1;
        }

        // The fraction converges fast below the mean of the distribution; above it use the
        // symmetry I_x(a, b) = 1 − I_(1−x)(b, a).
        if (x > (a + 1) / (a + b + 2))
        {
            return 1 - RegularizedIncompleteBeta(b, a, 1 - x);
        }

        double front = Math.Exp(LogGamma(a + b) - LogGamma(a) - LogGamma(b) + a * Math.Log(x) + b * Math.Log(1 - x)) / a;
        const double tiny = 1e-300;
        double f = 1, c = 1, d = 0;
        for (int i = 0; i <= 400; i++)
        {
            int m = i / 2;
            double numerator;
            if (i == 0)
            {
                numerator = 1;
            }
            else if (i % 2 == 0)
            {
                numerator = m * (b - m) * x / ((a + 2 * m - 1) * (a + 2 * m));
            }
            else
            {
                numerator = -((a + m) * (a + b + m) * x) / ((a + 2 * m) * (a + 2 * m + 1));
            }

            d = 1 + numerator * d;
            d = Math.Abs(d) < tiny ? tiny : d;
            d = 1 / d;
            c = 1 + numerator / c;
            c = Math.Abs(c) < tiny ? tiny : c;
            double cd = c * d;
            f *= cd;
            if (Math.Abs(1 - cd) < 1e-14)
            {
                break;
            }
        }

        return front * (f - 1);
    }

    /// <summary>ln Γ(x) for x &gt; 0 (Lanczos approximation).</summary>
    private static double LogGamma(double x)
    {
        double[] g =
        {
            676.5203681218851, -1259.1392167224028, 771.32342877765313, -176.61502916214059,
            12.507343278686905, -0.13857109526572012, 9.9843695780195716e-6, 1.5056327351493116e-7,
        };
        if (x < 0.5)
        {
            return Math.Log(Math.PI / Math.Abs(Math.Sin(Math.PI * x))) - LogGamma(1 - x);
        }

        x -= 1;
        double sum = 0.99999999999980993;
        for (int i = 0; i < g.Length; i++)
        {
            sum += g[i] / (x + i + 1);
        }

        double t = x + g.Length - 0.5;
        return 0.5 * Math.Log(2 * Math.PI) + (x + 0.5) * Math.Log(t) - t + Math.Log(sum);
    }
}
