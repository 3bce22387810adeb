namespace DravoLix.Modules.Tune.Tweaks.Latency.Support;

/// <summary>The possible platform clock states.</summary>
public enum PlatformClockSetting
{
    /// <summary>State could not be determined.</summary>
    Unknown = 0,

    /// <summary>The OS is choosing.</summary>
    Automatic = 1,

    /// <summary>Platform clock forced on.</summary>
    ForcedOn = 2,

    /// <summary>Platform clock forced off.</summary>
    ForcedOff = 3,
}

/// <summary>
/// Abstracts the platform-clock query so detect-only paths don't touch the host during
/// unit tests.
/// </summary>
public interface IPlatformClockFacade
{
    /// <summary>Returns the current setting state.</summary>
    PlatformClockSetting TryRead();
}
