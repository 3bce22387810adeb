namespace DravoLix.Core.Efficacy;

/// <summary>One reading of a metric, or the reason there was none.</summary>
/// <param name="Value">The reading; NaN when unavailable.</param>
/// <param name="ObservedAtUtc">When it was taken.</param>
/// <param name="UnavailableReason">Why there is no reading; null for a measured one.</param>
public sealed record EfficacySample(double Value, DateTimeOffset ObservedAtUtc, string? UnavailableReason)
{
    /// <summary>A measured, finite reading.</summary>
    public bool IsValid => UnavailableReason is null && double.IsFinite(Value);

    public static EfficacySample Measured(double value, DateTimeOffset observedAtUtc) => new(value, observedAtUtc, null);

    public static EfficacySample Unavailable(string reason, DateTimeOffset observedAtUtc) => new(double.NaN, observedAtUtc, reason);
}

/// <summary>
/// The samples of one side of a comparison. Only valid readings count towards
/// <see cref="Count"/>, <see cref="Mean"/> and <see cref="StandardDeviation"/>.
/// </summary>
public sealed class EfficacySampleSet
{
    private EfficacySampleSet(IReadOnlyList<EfficacySample> samples)
    {
        Samples = samples;
        Values = samples.Where(s => s.IsValid).Select(s => s.Value).ToArray();
        Mean = Values.Count > 0 ? Values.Average() : double.NaN;
        StandardDeviation = Values.Count > 1
            ? Math.Sqrt(Values.Sum(v => (v - Mean) * (v - Mean)) / (Values.Count - 1))
            : double.NaN;
    }

    /// <summary>A set with no samples.</summary>
    public static EfficacySampleSet Empty { get; } = new(Array.Empty<EfficacySample>());

    /// <summary>Every sample taken, unavailable ones included.</summary>
    public IReadOnlyList<EfficacySample> Samples { get; }

    /// <summary>The valid readings.</summary>
    public IReadOnlyList<double> Values { get; }

    /// <summary>Number of valid readings.</summary>
    public int Count => Values.Count;

    /// <summary>True when at least one valid reading exists.</summary>
    public bool HasData => Count > 0;

    /// <summary>Mean of the valid readings; NaN without any.</summary>
    public double Mean { get; }

    /// <summary>Sample standard deviation (n − 1) of the valid readings; NaN with fewer than two.</summary>
    public double StandardDeviation { get; }

    public static EfficacySampleSet FromSamples(IEnumerable<EfficacySample> samples) => new(samples.ToArray());

    /// <summary>A set of plain readings, all taken now; non-finite values do not count.</summary>
    public static EfficacySampleSet From(IEnumerable<double> values)
    {
        var at = DateTimeOffset.UtcNow;
        return new(values.Select(v => EfficacySample.Measured(v, at)).ToArray());
    }
}
