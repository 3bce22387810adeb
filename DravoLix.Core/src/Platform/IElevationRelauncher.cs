namespace DravoLix.Core.Platform;

/// <summary>Restarts the application with administrator rights.</summary>
public interface IElevationRelauncher
{
    bool IsElevated { get; }

    RelaunchResult RelaunchElevated();
}

/// <summary>How an elevated relaunch went.</summary>
public enum RelaunchOutcome
{
    Started,
    AlreadyElevated,
    Declined,
    Failed
}
