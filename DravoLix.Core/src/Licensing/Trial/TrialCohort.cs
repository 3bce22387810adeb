using DravoLix.Core.Platform;

namespace DravoLix.Core.Licensing.Trial;

/// <summary>
/// The cohort attribute policy: someone who evidently used the app before this build is an
/// existing-user observation; everyone else is new. Pure except the settings it reads and writes.
/// </summary>
public static class TrialCohort
{
    /// <summary>
    /// These two strings are persisted in trial.cohort; changing them makes stored snapshots
    /// unreadable and sends them back through Capture's decision.
    /// </summary>
    public const string New = "new";
    public const string Existing = "existing";

    /// <summary>
    /// Licence state keys an existing install persists — the cohort snapshot must see them.
    /// </summary>
    private static readonly string[] LicenceStateKeys = { "LicenseKey", "ProActive", "ActivatedUtc", "SubscriptionEnded" };

    /// <summary>
    /// Whether the settings already hold evidence of a previous use of the app: any trial state,
    /// the everPaid latch, or residual licence keys.
    /// </summary>
    public static bool HasEarlierState(ISettingsStore settings)
    {
        // Any non-empty trial.id or trial.arm counts, even one Initialize would reject as
        // malformed.
        if (!string.IsNullOrEmpty(settings.GetString("trial.id"))
            || !string.IsNullOrEmpty(settings.GetString("trial.arm"))) return true;
        if (settings.GetInt("license.everPaid", 0) == 1) return true;
        foreach (var key in LicenceStateKeys)
            if (!string.IsNullOrEmpty(settings.GetString(key)) || settings.GetInt(key, 0) != 0) return true;
        return false;
    }

    /// <summary>
    /// The decision, snapshotted: once stored it stays and is returned as is. Otherwise the
    /// cohort is "new" only when the consent key was never touched and no earlier state was
    /// found, and that decision is persisted.
    /// </summary>
    public static string Capture(ISettingsStore settings, bool earlierStateFound = false)
    {
        var stored = settings.GetString("trial.cohort");
        // Any other stored value, including garbage, is decided again and overwritten.
        if (stored is New or Existing) return stored;
        // -1 is the "never set" sentinel; any stored consent value, even 0, means the app ran
        // before.
        var cohort = settings.GetInt("telemetry.consent", -1) == -1 && !earlierStateFound ? New : Existing;
        settings.SetString("trial.cohort", cohort);
        return cohort;
    }
}
