/*
 * Defines trial states and a trial service with a current status, an active trial id, a Changed
 * event, and calls to initialize, check, tick and handle licence activation.
 */
namespace DravoLix.Core.Licensing.Trial;

public enum TrialState
{
    NotAsked,
    Pending,
    Holdout,
    Active,
    Ended,
    Ineligible,
}

public interface ITrialService
{
    TrialStatus Current { get; }

    string? ActiveTrialId { get; }

    event Action<TrialStatus> Changed;

    void Initialize();

    Task CheckAsync(CancellationToken ct = default);

    void Tick();

    void OnLicenseActivated();
}
