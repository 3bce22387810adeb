using System.Security.Principal;

namespace DravoLix.Core.TweakEngine;

/// <summary>Whether this process runs with administrator rights.</summary>
public interface IElevationService
{
    bool IsElevated { get; }
}

/// <summary>Reads the elevation of the current Windows token.</summary>
public sealed class WindowsElevationService : IElevationService
{
    public static readonly WindowsElevationService Instance = new();

    public bool IsElevated
    {
        get
        {
            if (!OperatingSystem.IsWindows())
                return false;
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
