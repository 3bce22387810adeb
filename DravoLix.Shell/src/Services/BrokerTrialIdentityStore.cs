using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DravoLix.Core.Broker;
using DravoLix.Core.Licensing.Trial;
using DravoLix.Core.Platform;

namespace DravoLix.Shell.Services;

/// <summary>
/// Production wiring for the <see cref="ITrialIdentityStore"/>: reads the machine-durable GUID and
/// registers it via the Broker's trial-id command (unprivileged clients can't write the
/// machine-data tree directly).
/// </summary>
public sealed class BrokerTrialIdentityStore(IAppPaths paths, IBrokerClient broker) : ITrialIdentityStore
{
    /// <summary>
    /// Null when no stored id can be read.
    /// </summary>
    public string? ReadMachineId() => MachineTrialIdFile.Read(paths.MachineDataDirectory, null);

    // Machine-scope licence verification state means an entitlement may already have existed here.
    // Machine-data leaves don't survive an uninstall, so on a fresh install this is false.
    public bool MachineHasLicenceState()
    {
        try
        {
            return File.Exists(Path.Combine(paths.MachineDataDirectory, "license-verification.json"));
        }
        catch
        {
            // Any failure to probe the path reads as no licence state rather than throwing.
            return false;
        }
    }

    /// <summary>
    /// Returns the id the broker replies with, which may differ from trialId; null means
    /// registration failed or the reply was not ok or carried an invalid id.
    /// </summary>
    public async Task<string?> RegisterAsync(string trialId, CancellationToken ct = default)
    {
        try
        {
            var reply = await broker.RegisterTrialIdAsync(trialId, ct).ConfigureAwait(false);
            // Authoritative id = what the Broker returned (the stored GUID wins, or a fresh mint).
            return reply.Ok && TrialClient.IsValidId(reply.TrialId) ? reply.TrialId : null;
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
    }
}
