using DravoLix.Core.GameLayer;
using DravoLix.Core.Stretch;
using DravoLix.Core.Stretch.Support;

namespace DravoLix.Tests.Stretch;

internal sealed class FakeDisplayApi : IDisplayApi
{
    public string Adapter = "AMD Radeon RX 6800";
    public List<RawDisplayMode> Modes = new();
    /// <summary>
    /// The mode CaptureCurrentMode returns; ApplyChange overwrites it.
    /// </summary>
    public RawDisplayMode Current;
    public PreferredDisplayMode? Preferred;
    /// <summary>
    /// Returned by TestChange for any mode; TestChange changes nothing.
    /// </summary>
    public DisplayChangeOutcome TestOutcome = DisplayChangeOutcome.Successful;
    /// <summary>
    /// Every mode passed to ApplyChange, in order, so tests can count driver changes.
    /// </summary>
    public List<RawDisplayMode> Applied = new();

    public bool TryFindPrimaryDevice(out string name, out string displayString)
    {
        name = @"\\.\DISPLAY1";
        displayString = Adapter;
        return true;
    }

    public RawDisplayMode CaptureCurrentMode(string? device) => Current;
    /// <summary>
    /// Returns a copy, so a test can add modes to Modes later without affecting lists already
    /// handed out.
    /// </summary>
    public IReadOnlyList<RawDisplayMode> EnumerateModes(string? device) => Modes.ToList();
    public PreferredDisplayMode? TryGetPreferredMode(string? device) => Preferred;
    public IReadOnlyList<DisplayAdapterInfo> ListAttachedDisplays() => Array.Empty<DisplayAdapterInfo>();
    public DisplayChangeOutcome TestChange(string? device, RawDisplayMode mode) => TestOutcome;

    public DisplayChangeOutcome ApplyChange(string? device, RawDisplayMode mode)
    {
        Applied.Add(mode);
        // Applying always succeeds and becomes the current mode at once.
        Current = mode;
        return DisplayChangeOutcome.Successful;
    }
}

internal sealed class FakeScheduler : IDeferredActionScheduler
{
    /// <summary>
    /// Entries are never removed, so calling Elapse again reruns every action still not disposed.
    /// </summary>
    public readonly List<(TimeSpan Delay, Action Action, Handle Handle)> Scheduled = new();

    public IDisposable Schedule(TimeSpan delay, Action action)
    {
        var handle = new Handle();
        Scheduled.Add((delay, action, handle));
        return handle;
    }

    /// <summary>Lets the time pass: every action not cancelled runs.</summary>
    public void Elapse()
    {
        // Iterates a snapshot so an action that schedules more work does not change the list being
        // walked. A disposed handle skips its action.
        foreach (var s in Scheduled.ToList())
            if (!s.Handle.Disposed) s.Action();
    }

    internal sealed class Handle : IDisposable
    {
        public bool Disposed;
        public void Dispose() => Disposed = true;
    }
}

internal sealed class FakeGpuProbe : IGpuAdapterProbe
{
    public List<VideoControllerInfo> Controllers = new();
    public IReadOnlyList<VideoControllerInfo> ListVideoControllers() => Controllers;
}

internal sealed class FakeScalingRegistry : IScalingRegistryFacade
{
    public List<DisplayAdapterRegistryKey> Adapters = new();
    public List<(string Sub, int Value)> Writes = new();
    public IReadOnlyList<DisplayAdapterRegistryKey> ListDisplayClassAdapters() => Adapters;

    /// <summary>
    /// Records every write and always succeeds with an empty error.
    /// </summary>
    public bool TrySetScaling(string sub, int value, out string error)
    {
        error = string.Empty;
        Writes.Add((sub, value));
        return true;
    }
}

/// <summary>
/// Every call reports failure, so NVIDIA scaling is never available.
/// </summary>
internal sealed class UnavailableNvApi : INvApiFacade
{
    public bool Available => false;
    public bool TryInitialize() => false;
    public bool TryGetPrimaryDisplayId(out uint displayId) { displayId = 0; return false; }
    public bool TrySetFullPanelScaling(uint displayId, out string detail) { detail = "none"; return false; }
    public bool TryGetNativeTiming(uint displayId, out NvApiNativeTiming timing) { timing = default; return false; }
}

internal sealed class FakeEdidRegistry : IEdidRegistryFacade
{
    public byte[] Edid = Array.Empty<byte>();
    public string? CustomModes;
    public Dictionary<int, byte[]>? Override;
    public int Restarts;

    /// <summary>
    /// Always resolves, to a fixed key path and whatever Edid holds.
    /// </summary>
    public bool TryResolveMonitor(string? adapterDeviceName, out string keyPath, out byte[] edid)
    {
        keyPath = @"SYSTEM\CurrentControlSet\Enum\DISPLAY\ABC1234\1";
        edid = Edid;
        return true;
    }

    public string? ReadCustomModesList(string keyPath) => CustomModes;
    public void WriteCustomModesList(string keyPath, string list) => CustomModes = list;

    public bool WriteOverride(string keyPath, IReadOnlyDictionary<int, byte[]> blocks, out string detail)
    {
        detail = string.Empty;
        // Stores a new dictionary of the blocks; null again after RemoveOverride.
        Override = blocks.ToDictionary(b => b.Key, b => b.Value);
        return true;
    }

    public bool RemoveOverride(string keyPath, out string detail)
    {
        detail = string.Empty;
        // Removing the override also clears the custom mode list.
        Override = null;
        CustomModes = null;
        return true;
    }

    /// <summary>
    /// Counts monitor restarts so tests can check that one happened.
    /// </summary>
    public bool RestartMonitors(out string error) { error = string.Empty; Restarts++; return true; }
}

internal sealed class NoNvidiaAdapter : INvidiaAdapterRegistryFacade
{
    /// <summary>
    /// Never finds an adapter, so the NVIDIA custom-display route cannot be used.
    /// </summary>
    public bool TryFindAdapter(string? primaryDeviceString, out string keyPath, out string sub) { keyPath = sub = null!; return false; }
    public byte[]? ReadCustomDisplay(string keyPath) => null;
    public bool WriteCustomDisplay(string keyPath, byte[] value, out string detail) { detail = ""; return false; }
    public bool DeleteCustomDisplay(string keyPath, out string detail) { detail = ""; return false; }
    public byte[]? ReadTemplate(string keyPath) => null;
    public void WriteTemplate(string keyPath, byte[] record) { }
    public void DeleteTemplate(string keyPath) { }
    public bool RestartAdapter(string sub, out string error) { error = ""; return false; }
}

internal sealed class FakeDetection : IGameDetectionService
{
    public event Action<string>? GameDetected;
    public event Action<string>? GameExited;
    /// <summary>
    /// These events have empty accessors, so handlers added to them are dropped and never run.
    /// </summary>
    public event Action<string>? DiscoveredGameDetected { add { } remove { } }
    public event Action<string>? DiscoveredGameExited { add { } remove { } }
    public void SetWatchedExes(IEnumerable<string> exeNames) { }
    public void Start() { }
    public void Stop() { }
    /// <summary>
    /// Raises GameDetected synchronously, so the handler's effects are visible as soon as this
    /// returns.
    /// </summary>
    public void Start(string exe) => GameDetected?.Invoke(exe);
    public void Exit(string exe) => GameExited?.Invoke(exe);
}

