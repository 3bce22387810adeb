namespace DravoLix.Core.Platform;

/// <summary>The outcome of an update check.</summary>
public enum UpdateStatus
{
    UpToDate,
    UpdateAvailable,
    Failed
}
