/*
 * Declares one async call that registers a trial id and returns a string.
 */
namespace DravoLix.Core.Broker;

public interface IBrokerTrialIdOps
{
    Task<string> RegisterAsync(string trialId, CancellationToken ct);
}
