/*
 * Test doubles shared across test files. FakeElevation returns the flag it was built with, and
 * logging and telemetry discard what they receive. TempAppPaths roots every path under one
 * directory. FakeLicense starts free with a settable status, and its activation calls throw
 * NotSupportedException. MemoryProfiles keeps game profiles in memory, and FakeTimerApi records
 * each timer call. NoTimers is a TimeProvider whose timers never fire, so timer-driven code only
 * moves when a test drives it; ManualClock adds a settable current time on top.
 */
using DravoLix.Core.GameLayer;
using DravoLix.Core.Licensing;
using DravoLix.Core.Platform;
using DravoLix.Core.Timer;
using DravoLix.Core.TweakEngine;

namespace DravoLix.Tests.Fakes;

internal sealed class FakeElevation(bool elevated) : IElevationService
{
    public bool IsElevated => elevated;
}

internal sealed class NullLog : ILog
{
    public void Line(string message)
    {
    }
}

/// <summary>App paths under one temporary directory.</summary>
internal sealed class TempAppPaths(string root) : IAppPaths
{
    public string InstallDirectory => root;
    public string DataDirectory => Path.Combine(root, "data");
    public string MachineDataDirectory => Path.Combine(root, "machine");
    public string LogFilePath => Path.Combine(root, "log.txt");
    public string RestorePointDirectory => Path.Combine(root, "restore-points");
    /// <summary>
    /// Creates the module's data directory, and the data directory above it, on each call and
    /// returns its full path. The other properties only compute paths without creating anything.
    /// </summary>
    public string GetModuleDataDirectory(string moduleId) => Directory.CreateDirectory(Path.Combine(DataDirectory, moduleId)).FullName;
    /// <summary>
    /// Creates only the data directory; the machine and restore-point directories are left
    /// uncreated.
    /// </summary>
    public void EnsureDataDirectories() => Directory.CreateDirectory(DataDirectory);
}

internal sealed class NullTelemetry : ITelemetryService
{
    public string AnonId => "test";
    public void Track(string eventName, object? properties = null) { }
}

internal sealed class FakeLicense : ILicenseService
{
    /// <summary>
    /// Settable so a test can switch tiers mid-test, as the checkup apply test does.
    /// </summary>
    public LicenseStatus CurrentStatus { get; set; } = LicenseStatus.Free;
    public string? LicenseKey => null;
    public string? InstanceId => null;
    public LicenseEntitlementSource? CurrentEntitlementSource => null;
    public string? LastEntitlementDiagnostic => null;
    /// <summary>
    /// Activation paths throw, so any test that reaches them fails at once.
    /// </summary>
    public Task<(bool Ok, string Detail)> ActivateAsync(string licenseKey, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<ActivationAttempt> ActivateForClaimAsync(string licenseKey, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<(bool Ok, string Detail)> DeactivateAsync(CancellationToken ct = default) => throw new NotSupportedException();
}

internal sealed class MemoryProfiles(params GameProfile[] profiles) : IGameProfileStore
{
    private IReadOnlyList<GameProfile> _profiles = profiles;

    public IReadOnlyList<GameProfile> Load() => _profiles;

    /// <summary>
    /// Save stores a copy of the list, so later changes by the caller do not alter what Load
    /// returns.
    /// </summary>
    public void Save(IReadOnlyList<GameProfile> profiles) => _profiles = profiles.ToList();
}

internal sealed class FakeTimerApi : ITimerResolutionApi
{
    /// <summary>
    /// Every call in order, as a pair of the desired value and the set flag.
    /// </summary>
    public List<(uint Desired, bool Set)> Calls { get; } = new();

    /// <summary>Whether the last call set a resolution (rather than released it).</summary>
    public bool Set => Calls is [.., (_, true)];

    public int SetTimerResolution(uint desired100ns, bool set, out uint current100ns)
    {
        Calls.Add((desired100ns, set));
        // Setting echoes the desired value as the current one, while releasing reports a fixed
        // value. Every call returns 0.
        current100ns = set ? desired100ns : 156_250;
        return 0;
    }
}

/// <summary>A clock the test moves by hand, whose timers never fire: the test polls by hand.</summary>
internal class NoTimers : TimeProvider
{
    /// <summary>
    /// Ignores the callback and due time and returns a timer that does nothing. Code that relies on
    /// timers only moves when the test drives it.
    /// </summary>
    public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period) => new Idle();

    private sealed class Idle : ITimer
    {
        /// <summary>
        /// Accepts every change and still never fires.
        /// </summary>
        public bool Change(TimeSpan dueTime, TimeSpan period) => true;
        public void Dispose() { }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}

/// <summary>
/// GetUtcNow returns Now, so a test advances time by adding to Now. Timers stay idle, as in
/// NoTimers.
/// </summary>
internal sealed class ManualClock(DateTimeOffset start) : NoTimers
{
    public DateTimeOffset Now { get; set; } = start;

    public override DateTimeOffset GetUtcNow() => Now;
}
