namespace DravoLix.Core.Platform;

/// <summary>
/// The settings-store keys Auto Mode's two background automations
/// persist. They live in the core assembly (not the app assembly that
/// owns their page and session classes) so any code in the app can read
/// "is some automation running at all?" without reaching into a
/// session-scoped object.
/// </summary>
public static class AutomationPreferenceKeys
{
    public const string StretchAutoModeEnabled = "stretch.autoModeEnabled";
    public const string TimerAutoModeEnabled = "timer.autoModeEnabled";

    /// <summary>
    /// True when either automation or the post-game session card is on.
    /// The session card counts as enabled unless it was switched off.
    /// </summary>
    public static bool AnyBackgroundFeatureEnabled(ISettingsStore settings)
    {
        // A missing automation key counts as off, while a missing card key counts as on. Any
        // nonzero value means enabled.
        ArgumentNullException.ThrowIfNull(settings);
        return settings.GetInt(StretchAutoModeEnabled, 0) != 0
            || settings.GetInt(TimerAutoModeEnabled, 0) != 0
            || settings.GetInt("sessions.cardEnabled", 1) != 0;
    }
}
