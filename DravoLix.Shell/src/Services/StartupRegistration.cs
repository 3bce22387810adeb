using DravoLix.Core.Platform;

namespace DravoLix.Shell.Services;

/// <summary>
/// DravoLix starts at sign-in while any background feature is on (Auto Mode or the post-game
/// card, see <see cref="AutomationPreferenceKeys.AnyBackgroundFeatureEnabled"/>), so it is
/// running when a game starts. An entry the installer made for every user already starts it;
/// then the per-user entry is removed, so it never starts twice.
/// </summary>
public sealed class StartupRegistration : IStartupRegistration
{
    private readonly Win32MachineStartupEntry _machine;
    private readonly Win32StartupRegistration _user;
    private readonly ISettingsStore _settings;

    public StartupRegistration(Win32MachineStartupEntry machine, Win32StartupRegistration user, ISettingsStore settings)
    {
        _machine = machine ?? throw new ArgumentNullException(nameof(machine));
        _user = user ?? throw new ArgumentNullException(nameof(user));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public void Sync() =>
        _user.Set(!_machine.Exists() && AutomationPreferenceKeys.AnyBackgroundFeatureEnabled(_settings));
}
