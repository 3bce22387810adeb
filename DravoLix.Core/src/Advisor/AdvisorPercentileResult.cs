namespace DravoLix.Core.Advisor;

/// <summary>
/// The number-mode readout: the user's percentile rank and how many
/// advisors that percentile is drawn from.
/// </summary>
public sealed record AdvisorPercentileResult(int? Percentile, int SampleSize)
{
    /// <summary>
    /// A readout that shows no number.
    /// </summary>
    public static AdvisorPercentileResult Hidden { get; } = new(null, 0);
}
