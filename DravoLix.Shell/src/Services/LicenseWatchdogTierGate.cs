using DravoLix.Core.Licensing;
using DravoLix.Core.Watchdog;

namespace DravoLix.Shell.Services;

/// <summary>
/// The watchdog's Pro switch read from the licence at each call: Pro, or an open trial, as
/// the session summary counts it.
/// </summary>
public sealed class LicenseWatchdogTierGate : IWatchdogTierGate
{
    private readonly ILicenseService _license;

    public LicenseWatchdogTierGate(ILicenseService license)
    {
        _license = license ?? throw new ArgumentNullException(nameof(license));
    }

    public bool IsPro => _license.CurrentStatus.HasRecurringPro();
}
