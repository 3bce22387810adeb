namespace DravoLix.Shell.Services;

/// <summary>Starts DravoLix with Windows while it has background work to do.</summary>
public interface IStartupRegistration
{
    /// <summary>Brings the sign-in entry in line with the current settings.</summary>
    void Sync();
}
