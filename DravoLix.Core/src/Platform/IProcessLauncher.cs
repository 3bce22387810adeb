namespace DravoLix.Core.Platform;

/// <summary>Starts a process with administrator rights (raises the elevation prompt).</summary>
public interface IProcessLauncher
{
    void StartElevated(string fileName, string arguments);
}
