using DravoLix.Core.Broker;
using DravoLix.Core.Licensing.Trial;

namespace DravoLix.Shell.Service;

/// <summary>
/// The broker's trial-id op, handed on to <see cref="MachineTrialIdFile"/> in the machine data folder,
/// which only the service may write: the first trusted id stays, so the reply is the stored id when
/// there is one. Null when nothing could be written.
/// </summary>
internal sealed class ServiceTrialIdOps : IBrokerTrialIdOps
{
    private readonly string _machineDirectory;

    public ServiceTrialIdOps(string machineDirectory)
    {
        _machineDirectory = machineDirectory ?? throw new ArgumentNullException(nameof(machineDirectory));
    }

    public Task<string> RegisterAsync(string trialId, CancellationToken ct) =>
        Task.FromResult(MachineTrialIdFile.WriteOnce(_machineDirectory, trialId)!);
}
