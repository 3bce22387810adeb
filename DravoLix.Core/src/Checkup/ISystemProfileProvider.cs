/*
 * Declares a single call that returns the current system profile.
 */
namespace DravoLix.Core.Checkup;

public interface ISystemProfileProvider
{
    SystemProfile GetProfile();
}
