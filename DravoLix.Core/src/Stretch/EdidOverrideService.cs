using System.Linq;
using DravoLix.Core.Platform;
using DravoLix.Core.Stretch.Support;

namespace DravoLix.Core.Stretch;

/// <summary>
/// Targeted EDID override: resolves the active monitor's class key and EDID, adds custom
/// resolutions via <see cref="EdidEditor"/>, writes the resulting override through the
/// registry facade, keeps a side-list of the added modes (for the list UI) and restarts the
/// monitors so the override is picked up.
/// </summary>
public sealed class EdidOverrideService
{
    private readonly IEdidRegistryFacade _registry;
    private readonly ILog _log;

    public string? MonitorClassKeyPath { get; private set; }
    public byte[]? Edid { get; private set; }
    /// <summary>
    /// At least one full 128-byte block is needed before the editor will touch the EDID.
    /// </summary>
    public bool Available => MonitorClassKeyPath is not null && Edid is { Length: >= EdidEditor.BlockSize };
    /// <summary>Diagnostic only: which EdidEditor strategy produced the last write attempt (see
    /// EdidEditor.TryBuildOverride). Not relevant to correctness — kept for logging/diagnostics.</summary>
    public string LastStrategy { get; private set; } = "none";

    public EdidOverrideService(IEdidRegistryFacade registry, ILog log)
    {
        _registry = registry;
        _log = log;
    }

    public void Initialize(string primaryAdapterDeviceName)
    {
        // On failure both values are cleared, so a stale key from an earlier monitor can never be
        // written to.
        if (_registry.TryResolveMonitor(primaryAdapterDeviceName, out var key, out var edid))
        { MonitorClassKeyPath = key; Edid = edid; }
        else { MonitorClassKeyPath = null; Edid = null; }
    }

    public List<EdidEditor.Mode> ListCustom()
    {
        var result = new List<EdidEditor.Mode>();
        if (MonitorClassKeyPath is null) return result;
        string? raw = _registry.ReadCustomModesList(MonitorClassKeyPath);
        if (raw is null) return result;
        // The side-list is kept as "WxHxHz" entries split by ';'; malformed entries are quietly
        // skipped.
        foreach (var part in raw.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var f = part.Split('x');
            if (f.Length == 3 && int.TryParse(f[0], out var w) && int.TryParse(f[1], out var h) && int.TryParse(f[2], out var hz))
                result.Add(new(w, h, hz));
        }
        return result;
    }

    public bool AddResolutions(IReadOnlyList<EdidEditor.Mode> newModes, out string detail)
    {
        detail = string.Empty;
        if (!Available) { detail = "Monitor EDID/class key not resolved."; return false; }
        // The whole list, old plus new, is rebuilt into the override each time, because the
        // override is always made from the panel's own EDID and not from a previous override.
        var existing = ListCustom();
        // merge + de-dupe (WxH@Hz), keep existing order
        foreach (var m in newModes)
            if (!existing.Any(x => x.Width == m.Width && x.Height == m.Height && x.RefreshHz == m.RefreshHz))
                existing.Add(m);

        // Auto-select the write strategy for this monitor: free DTD space in an extension block,
        // then free slots in the base block's display-descriptor area, then growing the EDID by a
        // whole new CTA-861 block. Every strategy writes the same way (full-EDID override + side-list).
        if (!EdidEditor.TryBuildOverride(Edid!, existing, out var overrides, out detail, out var strategy))
        {
            // The strategy is recorded on failure too, so diagnostics show the last one tried.
            LastStrategy = strategy;
            _log.Line($"[stretch] AddResolutions: build failed (strategy={strategy}): {detail}");
            return false;
        }
        LastStrategy = strategy;
        _log.Line($"[stretch] AddResolutions: writing override blocks={string.Join(",", overrides.Keys)} strategy={strategy} " +
                  $"(modes={string.Join(";", existing.Select(m => $"{m.Width}x{m.Height}x{m.RefreshHz}"))})");
        if (!_registry.WriteOverride(MonitorClassKeyPath!, overrides, out detail))
        { _log.Line("[stretch] AddResolutions: write failed: " + detail); return false; }
        // The side-list is written only after the override succeeds, so the list never shows modes
        // that were not written.
        _registry.WriteCustomModesList(MonitorClassKeyPath!, string.Join(";", existing.Select(m => $"{m.Width}x{m.Height}x{m.RefreshHz}")));
        _log.Line("[stretch] AddResolutions: override + side-list written OK");

        if (!_registry.RestartMonitors(out string restartErr))
        {
            detail = "Override written, but device restart failed: " + restartErr + " (a sign-out/reboot will apply it).";
            // A failed restart still returns true: the override is stored and will apply at the
            // next sign-out or reboot.
            return true;
        }
        // The count covers the requested modes, including any duplicates that were already
        // present.
        detail = $"Added {newModes.Count} custom resolution(s); monitor re-detected.";
        return true;
    }

    public bool RemoveAll(out string detail)
    {
        detail = string.Empty;
        if (MonitorClassKeyPath is null) { detail = "Monitor class key not resolved."; return false; }
        if (!_registry.RemoveOverride(MonitorClassKeyPath, out detail)) return false;
        // A restart failure is ignored here because the removal has already succeeded.
        _registry.RestartMonitors(out _);
        detail = "Removed all custom resolutions; monitor re-detected.";
        return true;
    }
}
