using DravoLix.Core.Licensing.Impl;
using DravoLix.Core.Watchdog;

namespace DravoLix.Shell.Service;

/// <summary>
/// The service's watchdog tier. The stored policy only names the licence or trial the watchdog runs
/// under; the service verifies it itself (licence server or trial status, through their protected
/// caches) before a pass may re-apply anything.
/// </summary>
internal sealed class ServiceWatchdogTierGate : IWatchdogTierGate
{
    private readonly ServiceLicenseVerifier _licence;
    private readonly ServiceTrialVerifier _trial;
    private volatile bool _isPro;

    public ServiceWatchdogTierGate(ServiceLicenseVerifier licence, ServiceTrialVerifier trial)
    {
        _licence = licence ?? throw new ArgumentNullException(nameof(licence));
        _trial = trial ?? throw new ArgumentNullException(nameof(trial));
    }

    /// <summary>True while the last verified policy holds a Pro licence or a running trial.</summary>
    public bool IsPro => _isPro;

    /// <summary>Verifies the policy and returns its tier: "pro", "trial" or "free".</summary>
    public async Task<string> RefreshAsync(WatchdogPolicy? policy, CancellationToken ct)
    {
        var tier = "free";
        if (policy is not null)
        {
            if (await _licence.VerifyIsProAsync(policy.LicenseKey, policy.InstanceId, ct).ConfigureAwait(false))
                tier = "pro";
            else if (policy.TrialId is { } trialId && await _trial.VerifyAsync(trialId, ct).ConfigureAwait(false) is not null)
                tier = "trial";
        }
        _isPro = tier != "free";
        return tier;
    }
}
