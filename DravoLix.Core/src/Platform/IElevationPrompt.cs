namespace DravoLix.Core.Platform;

/// <summary>
/// Asks the user to restart the application as administrator, from a named surface
/// (a tweak row, the rail, the stretch custom resolution).
/// </summary>
public interface IElevationPrompt
{
    /// <summary>True when this process already runs with administrator rights.</summary>
    bool IsElevated { get; }

    /// <summary>
    /// Relaunches elevated; when <see cref="RelaunchResult.ShouldExit"/> is true the new
    /// instance is starting and this one shuts down.
    /// </summary>
    RelaunchResult RestartElevated(string source);
}
