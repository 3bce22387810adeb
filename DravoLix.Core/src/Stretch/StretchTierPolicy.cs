using DravoLix.Core.Licensing;

namespace DravoLix.Core.Stretch;

/// <summary>What the licence allows in Stretch: Auto Mode and more than one custom resolution need Pro.</summary>
public interface IStretchTierPolicy
{
    /// <summary>Shown when a further custom resolution is refused.</summary>
    string CustomResolutionLimitMessage { get; }

    /// <summary>Shown when Auto Mode is switched on without the entitlement.</summary>
    string AutoModeUpsellMessage { get; }

    bool CanEnableAutoMode(ILicenseService license);

    /// <summary>The free tier holds one custom resolution; another one (of a different size) needs Pro.</summary>
    bool CanCreateCustomResolution(bool hasOtherCustomResolution, LicenseStatus status);
}

/// <inheritdoc />
public sealed class StretchTierPolicy : IStretchTierPolicy
{
    public string CustomResolutionLimitMessage =>
        "The free version includes one custom resolution. Remove the one you have, or upgrade to Pro for more.";

    public string AutoModeUpsellMessage =>
        "Auto Mode is part of Pro: it switches to each game's stretched resolution when the game starts.";

    public bool CanEnableAutoMode(ILicenseService license) => license.CurrentStatus.HasRecurringPro();

    public bool CanCreateCustomResolution(bool hasOtherCustomResolution, LicenseStatus status) =>
        !hasOtherCustomResolution || status.HasRecurringPro();
}
