/*
 * Test doubles for game detection. They provide a process list the test sets between polls, a
 * discovery that reports one fixed exe or nothing, a lock policy that leaves only one exe usable,
 * and a log that keeps every line for assertions.
 */
using DravoLix.Core.GameLayer;
using DravoLix.Core.Licensing.Trial;
using DravoLix.Core.Platform;

namespace DravoLix.Tests.GameLayer;

/// <summary>A process list the test sets; each name becomes one running process.</summary>
internal sealed class FakeProcesses : IProcessSnapshot
{
    public string[] Running { get; set; } = [];

    /// <summary>
    /// Ids start at 100 and follow list position, so a name in the same slot keeps its id across
    /// snapshots.
    /// </summary>
    public IReadOnlyList<RunningProcessInfo> Snapshot() =>
        Running.Select((exe, i) => new RunningProcessInfo(100 + i, exe, null, 1 << 20)).ToList();
}

internal sealed class FakeDiscovery(string? exe) : IGameDiscovery
{
    /// <summary>
    /// A null exe means no game is found; otherwise the exe fills both name fields and the source
    /// is Fullscreen.
    /// </summary>
    public DiscoveredGame? FindRunningGame() =>
        exe is null ? null : new DiscoveredGame(exe, exe, null, GameDiscoverySource.Fullscreen);
}

/// <summary>Every profile but the one for <paramref name="allowedExe"/> is locked.</summary>
internal sealed class OnlyOneUsable(string allowedExe) : IProfileLockPolicy
{
    public bool IsActive => true;

    /// <summary>
    /// Filters through IsLocked, which compares only the exe name against the allowed one, ignoring
    /// case and the rest of the list.
    /// </summary>
    public IReadOnlyList<GameProfile> Usable(IReadOnlyList<GameProfile> all) => all.Where(p => !IsLocked(p, all)).ToList();

    public bool IsLocked(GameProfile profile, IReadOnlyList<GameProfile> all) =>
        !profile.ExeName.Equals(allowedExe, StringComparison.OrdinalIgnoreCase);
}

internal sealed class ListLog : ILog
{
    public List<string> Lines { get; } = new();

    public void Line(string message) => Lines.Add(message);
}

