namespace DravoLix.Core.Efficacy;

/// <summary>
/// The thresholds an efficacy measurement must clear before a verdict is trusted.
///
/// These are opinionated defaults, but they are <b>knobs</b> - the Section 8
/// wording review accepts tighter or looser delta thresholds as long as they are
/// defensible, so no caller hard-codes these numbers.
/// </summary>
public sealed record EfficacyRunOptions
{
    /// <summary>
    /// Minimum samples per side before a verdict is considered at all. A verdict
    /// can also demand more than this when the residual standard deviation is too
    /// high for the effect size.
    /// </summary>
    public int MinimumSamplesPerSide { get; init; } = 12;

    /// <summary>Target samples per side for the sequential design.</summary>
    public int TargetSamplesPerSide { get; init; } = 20;

    /// <summary>Number of off/on block repetitions for the clearly revert-capable design.</summary>
    public int PairedBlockCount { get; init; } = 12;

    /// <summary>
    /// Maximum relative standard error of the mean allowed for a verdict. A noisy
    /// metric (RAM / CPU load is near the 11% floor) cannot
    /// support a confident per-tweak claim, so this stops us making one.
    /// </summary>
    public double MaxRelativeStandardError { get; init; } = 0.15;

    /// <summary>Confidence level for the interval and the significance test in the verdict policy.</summary>
    public double ConfidenceLevel { get; init; } = 0.95;

    /// <summary>
    /// Minimum relative effect, as a fraction of the baseline mean, that counts as
    /// a real change rather than noise. Expressed both relatively and absolutely
    /// so neither scale nor magnitude alone drives a verdict.
    /// </summary>
    public double MinimumRelativeEffect { get; init; } = 0.05;

    /// <summary>
    /// Minimum absolute effect, in the metric's own unit, that counts as a real
    /// change. A change must clear BOTH this and <see cref="MinimumRelativeEffect"/>
    /// before it is reported as anything other than <see cref="EfficacyVerdict.Neutral"/>.
    /// </summary>
    public double MinimumAbsoluteEffect { get; init; } = 0.5;

    /// <summary>
    /// Maximum time allowed between applying the tweak and taking the first
    /// post-apply sample. A first post-apply sample later than this is measurement
    /// delay, not an effect the tweak produced - it is reported as delayed rather
    /// than measured.
    /// </summary>
    public TimeSpan MaxApplyGap { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Variance ratio between the post-apply and baseline distributions beyond
    /// which the run is treated as contaminated rather than merely noisy.
    /// </summary>
    public double MaxVarianceRatio { get; init; } = 4.0;

    /// <summary>
    /// Whether a contaminated run may still be reported. Defaults to false - a
    /// refusal is the honest default, and a caller has to opt in to seeing a
    /// possibly-tainted number.
    /// </summary>
    public bool AllowContaminatedRuns { get; init; }

    /// <summary>
    /// EfficacyRunner.RunAsync uses this whenever no options are passed; derive variants with a
    /// with-expression instead of hard-coding numbers. Whatever these values hold, the runner runs
    /// at least 2 interleaved blocks and collects at least 1 sequential sample. Both effect floors
    /// apply together. At a baseline mean of 200, 5% is 10, which outweighs the 0.5 absolute floor.
    /// At a baseline of 4, 5% is only 0.2, so a change still needs 0.5.
    /// </summary>
    public static EfficacyRunOptions Default { get; } = new();
}
