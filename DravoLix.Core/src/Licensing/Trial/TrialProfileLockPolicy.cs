/*
 * Once the trial state is Ended, this policy leaves one profile that has module settings usable,
 * while profiles without module settings are never locked. Allowance picks the optimised profile
 * whose ExeName matches the stored name, or else the first one, and saves that name. Usable and
 * IsLocked both go through Allowance, so either call can write the setting.
 */
using DravoLix.Core.GameLayer;
using DravoLix.Core.Platform;

namespace DravoLix.Core.Licensing.Trial;

/// <summary>
/// Once the trial has ended, exactly one optimised profile remains usable.
/// The chosen profile is remembered in settings under "trial.freeProfile".
/// </summary>
public sealed class TrialProfileLockPolicy : IProfileLockPolicy
{
    private readonly ITrialService _trial;
    private readonly DravoLix.Core.Platform.ISettingsStore? _settings;
    public TrialProfileLockPolicy(ITrialService trial, ISettingsStore? settings = null)
    { _trial = trial; _settings = settings; }

    public bool IsActive => _trial.Current.State == TrialState.Ended;

    public IReadOnlyList<GameProfile> Usable(IReadOnlyList<GameProfile> all)
    {
        if (!IsActive) return all;
        // Each profile's IsLocked call recomputes Allowance, so the settings lookup runs once per
        // profile.
        return all.Where(p => !IsLocked(p, all)).ToList();
    }

    public bool IsLocked(GameProfile profile, IReadOnlyList<GameProfile> all)
    {
        if (!IsActive || profile.ModuleSettings.Count == 0) return false;
        var allowed = Allowance(all);
        // The match is by reference, so a copy with equal fields but not taken from all counts as
        // locked.
        return allowed is not null && !ReferenceEquals(allowed, profile);
    }

    private GameProfile? Allowance(IReadOnlyList<GameProfile> all)
    {
        var optimised = all.Where(p => p.ModuleSettings.Count > 0).ToList();
        if (optimised.Count == 0) return null;
        var recorded = _settings?.GetString("trial.freeProfile");
        if (!string.IsNullOrEmpty(recorded))
        {
            var choice = optimised.FirstOrDefault(p =>
                p.ExeName.Equals(recorded, StringComparison.OrdinalIgnoreCase));
            if (choice is not null) return choice;
        }
        // Example: the stored name is "a.exe" and the optimised profiles are [b.exe, c.exe], so
        // b.exe is allowed and the setting is changed to it.
        var first = optimised[0];
        _settings?.SetString("trial.freeProfile", first.ExeName);
        return first;
    }
}
