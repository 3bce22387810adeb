using DravoLix.Core.Advisor.Scoring;

namespace DravoLix.Core.Advisor;

/// <summary>
/// Asks the advisor service where a score stands among other advisors' scores. Never throws: when
/// the service can't answer, the readout is <see cref="AdvisorPercentileResult.Hidden"/>.
/// </summary>
public interface IAdvisorPercentileClient
{
	Task<AdvisorPercentileResult> GetPercentileAsync(ScoreResult score, CancellationToken ct = default);
}
