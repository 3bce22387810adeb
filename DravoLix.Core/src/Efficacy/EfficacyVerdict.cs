namespace DravoLix.Core.Efficacy;

/// <summary>What a measurement decided about a change.</summary>
public enum EfficacyVerdict
{
    /// <summary>The metric moved the good way by more than the thresholds, with significance.</summary>
    Improvement,

    /// <summary>Measured properly, and no change beyond the thresholds.</summary>
    Neutral,

    /// <summary>The metric moved the bad way by more than the thresholds, with significance.</summary>
    Regression,

    /// <summary>A measurement was attempted but the evidence cannot support a verdict.</summary>
    Inconclusive,

    /// <summary>No measurement took place.</summary>
    NotMeasured,

    /// <summary>Another name for <see cref="Improvement"/>.</summary>
    Improved = Improvement,

    /// <summary>Another name for <see cref="Regression"/>.</summary>
    Regressed = Regression,

    /// <summary>Another name for <see cref="Neutral"/>.</summary>
    NoDetectableChange = Neutral,
}

/// <summary>Why a measurement gave no verdict.</summary>
public enum EfficacyInconclusiveReason
{
    /// <summary>A verdict was given (or nothing was attempted).</summary>
    None,

    /// <summary>The metric cannot be measured here.</summary>
    MetricUnavailable,

    /// <summary>Fewer valid samples per side than the options demand.</summary>
    TooFewSamples,

    /// <summary>Something besides the change moved during the run.</summary>
    Contaminated,

    /// <summary>The samples are too noisy to support a claim.</summary>
    TooNoisy,

    /// <summary>The change could not be applied or reverted.</summary>
    ApplyFailed,

    /// <summary>The measurement was cancelled.</summary>
    Cancelled,
}

/// <summary>How the before and after samples were taken.</summary>
public enum EfficacyDesign
{
    /// <summary>All "before" samples, then the change, then all "after" samples.</summary>
    Sequential,

    /// <summary>Off/on blocks repeated, compared pair by pair.</summary>
    InterleavedPaired,
}
