/*
 * Declares reading a machine id, checking for licence state, and registering a trial id.
 */
namespace DravoLix.Core.Licensing.Trial;

public interface ITrialIdentityStore
{
    string ReadMachineId();

    bool MachineHasLicenceState();

    Task<string> RegisterAsync(string trialId, CancellationToken ct = default);
}
