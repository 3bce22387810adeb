using DravoLix.Core.TweakEngine;
using DravoLix.Modules.Tune.Tweaks.Windows.Support;

namespace DravoLix.Modules.Tune.Tweaks.Windows;

/// <summary>
/// Lists the programs Windows starts at sign-in (both Run keys) and whether each is switched on.
/// Detect-only: which launcher or tool you want running is your call, and Task Manager's Startup
/// apps page is where it is switched.
/// </summary>
public sealed class StartupItemsDetectTweak : WindowsDetectOnlyTweakBase
{
    public const string TweakId = "windows.startup-items";

    private readonly IStartupItemsFacade _items;

    public StartupItemsDetectTweak(IStartupItemsFacade? items = null)
        : base(
            TweakId,
            "Startup Apps",
            TweakRisk.Safe,
            "Lists the programs that start with Windows and whether each one is switched on. Every enabled " +
            "entry - launchers, RGB tools, chat apps, updaters - keeps running in the background while you " +
            "play, taking memory and waking the CPU. DravoLix lists them rather than switching them off, " +
            "because only you know which ones you need; switch them in Task Manager -> Startup apps.",
            "https://guides.example/speed-up-windows-startup/")
    {
        _items = items ?? Win32StartupItemsFacade.Instance;
    }

    protected override Task<TweakDetectionResult> DetectCoreAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        StartupItemsReading reading = _items.TryEnumerate();
        if (!reading.Found)
        {
            return Task.FromResult(new TweakDetectionResult(
                TweakState.Unknown,
                "Could not read the startup entries from the registry.",
                DateTimeOffset.UtcNow));
        }

        // The list keeps the enumeration order, which is the order names appear in the message.
        var enabled = reading.Items.Where(i => i.IsEnabled).ToList();
        // Every entry that is not enabled is counted as switched off.
        int disabled = reading.Items.Count - enabled.Count;
        // No enabled entries counts as Applied, including an empty list, which reads "(0 switched
        // off)".
        if (enabled.Count == 0)
        {
            return Task.FromResult(new TweakDetectionResult(
                TweakState.Applied,
                $"No startup apps are switched on ({disabled} switched off).",
                DateTimeOffset.UtcNow));
        }

        // For example, three entries with two on give "2 startup app(s) switched on: A, B (1
        // switched off). Review them in Task Manager -> Startup apps."
        return Task.FromResult(new TweakDetectionResult(
            TweakState.NotApplied,
            $"{enabled.Count} startup app(s) switched on: {string.Join(", ", enabled.Select(i => i.Name))}" +
            (disabled > 0 ? $" ({disabled} switched off)." : ".") +
            " Review them in Task Manager -> Startup apps.",
            DateTimeOffset.UtcNow));
    }
}
