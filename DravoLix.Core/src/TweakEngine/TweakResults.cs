namespace DravoLix.Core.TweakEngine;

/// <summary>Where a tweak is listed.</summary>
public enum TweakCategory
{
    Windows = 0,
    Network = 1,
    SystemFacts = 2,
    Diagnostics = 3,

    /// <summary>Measurement only: never backs an <see cref="IApplicableTweak"/>.</summary>
    DetectOnly = 4
}

/// <summary>Why an apply or revert failed. <see cref="None"/> means nothing failed.</summary>
public enum TweakFailureReason
{
    None = 0,

    /// <summary>The change needs administrator rights and this process is not elevated.</summary>
    NotElevated = 1,

    /// <summary>The write was refused or did not take.</summary>
    WriteFailed = 2,

    /// <summary>Windows refused the change (policy or security software).</summary>
    Denied = 3,

    /// <summary>Windows protects the setting from other apps.</summary>
    ProtectedByWindows = 4,

    /// <summary>The fix has to be made by the user (see <see cref="IManualFixTweak"/>).</summary>
    ManualFixRequired = 5,

    /// <summary>The thing the tweak changes (adapter, key, service) was not found.</summary>
    TargetNotFound = 6,

    /// <summary>An outside tool the tweak runs reported a failure.</summary>
    ExternalError = 7,

    Canceled = 8,

    /// <summary>The tweak threw an unexpected exception.</summary>
    Exception = 9,

    /// <summary>The failure could not be classified.</summary>
    Unknown = 10
}

/// <summary>The outcome of one apply or revert.</summary>
public sealed record TweakApplyResult(
    bool Success,
    string Detail,
    TweakState NewState = TweakState.Unknown,
    TweakFailureReason Reason = TweakFailureReason.None);
