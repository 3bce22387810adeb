using DravoLix.Core.Broker;
using DravoLix.Core.Updates;

namespace DravoLix.Shell.Services;

/// <summary>
/// Stage/install behind the service's structured replies. Every failure names its
/// reason; only a busy service is reported as <see cref="UpdateStageOutcome.Busy"/>.
/// </summary>
public sealed class BrokerUpdateInstaller : IUpdateInstaller
{
    private readonly IBrokerClient _broker;

    public BrokerUpdateInstaller(IBrokerClient broker)
    {
        _broker = broker ?? throw new ArgumentNullException(nameof(broker));
    }

    /// <summary>True when the service is reachable to install through.</summary>
    public bool CanInstallSilently => _broker.IsAvailable;

    /// <summary>
    /// Asks the service to stage the update; the staged version is accepted only when it
    /// is a valid version string.
    /// </summary>
    public async Task<UpdateStageOutcome> StageAsync(CancellationToken ct = default)
    {
        var reply = await _broker.StageUpdateAsync(ct).ConfigureAwait(false);
        if (!reply.Ok)
        {
            // Only an Error of exactly "busy" maps to Busy. Every other transport failure becomes
            // "unavailable".
            return reply.Error == "busy"
                ? UpdateStageOutcome.Busy
                : UpdateStageOutcome.Failed("unavailable");
        }
        // A reason named by the service takes precedence over any version in the same reply.
        if (reply.FailureReason is { } failure)
        {
            return UpdateStageOutcome.Failed(failure);
        }
        // A missing or malformed version counts as failure, even on an Ok reply.
        return reply.UpdateVersion is { } version &&
            UpdateManifestRules.IsVersionString(version)
            ? UpdateStageOutcome.Staged(version)
            : UpdateStageOutcome.Failed("unavailable");
    }

    /// <summary>
    /// Asks the service to install the staged release. Failures carry the service's
    /// reason.
    /// </summary>
    public async Task<UpdateInstallOutcome> InstallAsync(
        bool relaunchVisible, CancellationToken ct = default)
    {
        var reply = await _broker.InstallUpdateAsync(relaunchVisible, ct).ConfigureAwait(false);
        if (!reply.Ok)
        {
            // Install has no Busy outcome; every transport failure is "unavailable".
            return UpdateInstallOutcome.Failed("unavailable");
        }
        if (reply.FailureReason is { } failure)
        {
            return UpdateInstallOutcome.Failed(failure);
        }
        // Unlike staging, the returned version is not checked against the version-string rules.
        return reply.UpdateVersion is { } version
            ? UpdateInstallOutcome.Started(version)
            : UpdateInstallOutcome.Failed("unavailable");
    }
}
