/*
 * Reports, without writing anything, whether the boot configuration forces the platform clock. It
 * maps one reading from an IPlatformClockFacade onto a TweakDetectionResult. The constructor takes
 * an injected facade or falls back to the shared bcdedit-backed instance. DetectCoreAsync works
 * synchronously and returns an already-completed task. Applied here means the desired state, so it
 * covers both "not set" and "set to No".
 */
using DravoLix.Core.TweakEngine;
using DravoLix.Modules.Tune.Tweaks.Latency.Support;

namespace DravoLix.Modules.Tune.Tweaks.Latency;

/// <summary>
/// Reports whether the boot configuration forces the platform clock (HPET) as Windows' only time
/// source. Detect-only: the "disable HPET" advice that circulates is mostly myth, and the only
/// harmful state - <c>useplatformclock</c> forced on - is one a past tweak tool left behind.
/// </summary>
public sealed class HpetDetectTweak : DetectOnlyTweakBase
{
    public const string TweakId = "latency.hpet";

    private readonly IPlatformClockFacade _clock;

    public HpetDetectTweak(IPlatformClockFacade? clock = null)
        : base(
            TweakId,
            "HPET / Platform Clock",
            TweakRisk.Moderate,
            "Reports whether the boot configuration forces the High Precision Event Timer as Windows' " +
            "clock (bcdedit 'useplatformclock'). By default Windows picks the fastest reliable clock " +
            "itself, and that is the right state. Forcing the platform clock on makes every time query a " +
            "slow hardware read, which costs frame rate in games that query time often; it is usually " +
            "left behind by an old tweak guide. Disabling HPET in the BIOS or Device Manager is the " +
            "opposite myth and is not recommended either. Reading the boot configuration needs " +
            "administrator rights; to remove a forced setting run 'bcdedit /deletevalue useplatformclock' " +
            "as administrator and restart.",
            "https://guides.example/should-you-disable-hpet-for-gaming/")
    {
        // A null argument selects the shared production reader, so callers and tests that pass
        // their own facade never start bcdedit.
        _clock = clock ?? BcdPlatformClockFacade.Instance;
    }

    protected override Task<TweakDetectionResult> DetectCoreAsync(CancellationToken ct)
    {
        // Cancellation is checked only once, before the read; TryRead takes no token, so a read
        // already under way is not interrupted.
        ct.ThrowIfCancellationRequested();

        // Automatic and ForcedOff both count as Applied, because either way Windows is not made to
        // use the platform clock. ForcedOn is NotApplied. Unknown, and any other enum value
        // through the discard arm, becomes TweakState.Unknown. Each arm stamps its own UtcNow.
        return Task.FromResult(_clock.TryRead() switch
        {
            PlatformClockSetting.Automatic => new TweakDetectionResult(
                TweakState.Applied,
                "Windows chooses its clock source itself (useplatformclock is not set) - the right state.",
                DateTimeOffset.UtcNow),
            PlatformClockSetting.ForcedOff => new TweakDetectionResult(
                TweakState.Applied,
                "useplatformclock is set to No, which is what Windows does by default anyway.",
                DateTimeOffset.UtcNow),
            PlatformClockSetting.ForcedOn => new TweakDetectionResult(
                TweakState.NotApplied,
                "useplatformclock is forced on: every time query goes to the slow platform timer. Remove " +
                "it with 'bcdedit /deletevalue useplatformclock' as administrator and restart.",
                DateTimeOffset.UtcNow),
            _ => new TweakDetectionResult(
                TweakState.Unknown,
                "Could not read the boot configuration (it needs administrator rights), so the platform " +
                "clock setting is unknown.",
                DateTimeOffset.UtcNow),
        });
    }
}
