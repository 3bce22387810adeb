using DravoLix.Core.Platform;
using DravoLix.Core.Platform.Impl;

namespace DravoLix.Tests.ShellServices;

/// <summary>
/// The rule the shell's sign-in entry follows: DravoLix starts with Windows while Auto Mode or the
/// post-game card is on. The card is on until switched off; the automations are off until switched on.
/// </summary>
public sealed class StartupRuleTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dravolix-startup-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Theory]
    [InlineData(null, null, null, true)]
    [InlineData(null, null, 0, false)]
    [InlineData(1, null, 0, true)]
    [InlineData(null, 1, 0, true)]
    public void StartsWithWindowsWhileAnyBackgroundFeatureIsOn(int? stretch, int? timer, int? card, bool expected)
    {
        var settings = new JsonSettingsStore(Path.Combine(_dir, "settings.json"));
        if (stretch is { } s) settings.SetInt(AutomationPreferenceKeys.StretchAutoModeEnabled, s);
        if (timer is { } t) settings.SetInt(AutomationPreferenceKeys.TimerAutoModeEnabled, t);
        if (card is { } c) settings.SetInt("sessions.cardEnabled", c);

        Assert.Equal(expected, AutomationPreferenceKeys.AnyBackgroundFeatureEnabled(settings));
    }
}
