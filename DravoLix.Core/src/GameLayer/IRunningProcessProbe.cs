namespace DravoLix.Core.GameLayer;

/// <summary>
/// The exe names of the processes running now, normalized (lower case, with ".exe").
/// </summary>
public interface IRunningProcessProbe
{
    IReadOnlyCollection<string> GetRunningExeNames();
}
