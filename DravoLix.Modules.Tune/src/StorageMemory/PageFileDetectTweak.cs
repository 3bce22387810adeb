using DravoLix.Core.TweakEngine;

namespace DravoLix.Modules.Tune.Tweaks.StorageMemory;

/// <summary>
/// Reports how the Windows page file is configured: system-managed, a fixed size, or none at all.
///
/// The configuration is read from the registry through <see cref="IRegistryFacade"/>, so every
/// branch can be fed a literal value. The detection only reports; it never changes the user's
/// configuration.
/// </summary>
public sealed class PageFileDetectTweak : StorageMemoryDetectOnlyTweakBase
{
    /// <summary>Stable id for this tweak.</summary>
    public const string TweakId = "storage.page-file";

    private readonly IRegistryFacade _registry;

    /// <summary>
    /// Builds the tweak with an injectable registry facade. Without one, the real registry is read.
    /// </summary>
    public PageFileDetectTweak(IRegistryFacade? registry = null)
        : base(
            id: TweakId,
            displayName: "Page File Configuration",
            risk: TweakRisk.Advanced,
            description: "Reports whether Windows is managing your page file, whether you have " +
                         "pinned it to a fixed size, or whether it is switched off. DravoLix " +
                         "reports this rather than changing it, because disabling the page file " +
                         "is one of the most confidently repeated bad tweaks in PC gaming: " +
                         "Windows and games commit far more memory than they actually touch, " +
                         "and with no page file to back that commitment you get out-of-memory " +
                         "crashes on a machine with gigabytes free - plus no crash dump when it " +
                         "happens. System-managed is the right answer for almost everyone; a " +
                         "fixed size is defensible if you know why you set it. If you want to " +
                         "change it, the setting lives in System Properties -> Advanced -> " +
                         "Performance -> Virtual memory.",
            learnMoreUrl: "https://gaming-guides.example/how-much-ram-do-you-need-for-gaming/")
    {
        // Without an injected facade, detection reads the machine's real registry.
        _registry = registry ?? Win32RegistryFacade.Instance;
    }

    /// <summary>The memory-manager key that governs the page file.</summary>
    public const string SubKeyPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";

    /// <summary>The value holding the configured page-file sizes.</summary>
    public const string ValueName = "PagingFiles";

    protected override Task<TweakDetectionResult> DetectCoreAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var read = _registry.TryReadValue(TweakRegistryHive.LocalMachine, SubKeyPath, ValueName);
        // An absent value is kept apart from an empty one. Only a value that was present but has
        // no entries means the page file is off.
        if (!read.Found)
        {
            return Task.FromResult(new TweakDetectionResult(
                TweakState.Unknown,
                "Could not read the page-file configuration (the PagingFiles value is absent " +
                "or unreadable), so nothing can be said about it.",
                DateTimeOffset.UtcNow));
        }

        var entries = ToEntries(read.Value);

        // A value that was found but is empty, all blanks or not string data lands here. It is
        // reported as no page file at all, not as unknown.
        if (entries.Count == 0)
        {
            return Task.FromResult(new TweakDetectionResult(
                TweakState.NotApplied,
                "No page file is configured. Windows and games commit more memory than they " +
                "touch, so this can produce out-of-memory crashes with RAM apparently free, and " +
                "it prevents a crash dump being written. Unless you disabled it deliberately and " +
                "know why, let Windows manage it.",
                DateTimeOffset.UtcNow));
        }

        var described = entries.Select(Describe).ToList();
        // A single fixed-size entry is enough to make the whole report fixed; the result is
        // optimized only when every entry is system-managed.
        var allSystemManaged = entries.All(IsSystemManaged);

        return Task.FromResult(allSystemManaged
            ? new TweakDetectionResult(
                TweakState.Applied,
                "Page file is system-managed (" + string.Join("; ", described) +
                ") - the right setting for almost everyone.",
                DateTimeOffset.UtcNow)
            : new TweakDetectionResult(
                TweakState.NotApplied,
                "Page file is set to a fixed size (" + string.Join("; ", described) +
                "). That is defensible if it was deliberate, but a size too small for what " +
                "your games commit causes out-of-memory errors on a machine with RAM to spare; " +
                "system-managed avoids having to guess.",
                DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// Normalises the value's payload. Both multi-string data and a lone string are accepted;
    /// blank entries are dropped, and anything else counts as no entries.
    /// </summary>
    private static IReadOnlyList<string> ToEntries(object? value) => value switch
    {
        string[] many => many.Where(l => !string.IsNullOrWhiteSpace(l)).ToList(),
        string one when !string.IsNullOrWhiteSpace(one) => new List<string> { one },
        _ => Array.Empty<string>(),
    };

    /// <summary>
    /// An entry reads "<c>path</c> <c>initial</c> <c>maximum</c>" (sizes in MB). An entry without
    /// sizes, or whose sizes are both <c>0</c>, is system-managed; anything else is fixed.
    /// </summary>
    private static bool IsSystemManaged(string entry)
    {
        // Splitting on runs of spaces and reading the last two tokens keeps a path containing
        // spaces intact. For example, "C:\pagefile.sys 0 0" is system-managed, while
        // "C:\pagefile.sys 16384 16384" is fixed. An entry with fewer than three tokens has no
        // sizes at all and also counts as system-managed.
        var tokens = entry.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return tokens.Length < 3 ||
               (tokens[^2] == "0" && tokens[^1] == "0");
    }

    private static string Describe(string entry)
    {
        var tokens = entry.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length < 3)
        {
            // A short entry has no sizes to strip, so the whole trimmed entry serves as the path.
            return entry.Trim() + ": system-managed";
        }

        // The path is rebuilt from every token except the two sizes. A path with spaces survives
        // this, although runs of spaces collapse to one.
        var path = string.Join(' ', tokens[..^2]);
        return IsSystemManaged(entry)
            ? path + ": system-managed"
            : $"{path}: {tokens[^2]}-{tokens[^1]} MB";
    }
}
