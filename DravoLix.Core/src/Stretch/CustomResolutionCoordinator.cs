/*
 * Decides per call whether a custom resolution goes through the NVIDIA custom-display service or
 * the EDID override service, and reports what that route did. The choice depends on the vendor
 * classified from the primary device string and on the NVIDIA service being available. The query
 * members instead read both services' lists together, so a mode written by either route counts.
 * Create resolves a refresh rate and, on the NVIDIA route, a timing. It then writes the mode,
 * waits for it to appear and refreshes the display service's cached modes. Remove clears only the
 * currently chosen route's entries.
 */
using System.Linq;
using DravoLix.Core.Stretch.Support;
using DravoLix.Core.Platform;

namespace DravoLix.Core.Stretch;

/// <summary>
/// Create fills Route with "nvapi" or "edid" and Strategy with "nvapi", the EDID service's last
/// strategy or "none". It fills TimingSource with "nvapi", "edid-dtd" or "none".
/// </summary>
public sealed record CustomResolutionCreateResult(bool Success, string Detail, string Route, string Strategy, string TimingSource);
public sealed record CustomResolutionRemoveResult(bool Success, string Detail);

/// <summary>
/// Routes custom-resolution create/remove between the NVAPI driver-registry route (NVIDIA panels —
/// the driver ignores the monitor's EDID) and the EDID route (AMD/Intel panels).
/// </summary>
public sealed class CustomResolutionCoordinator
{
    private readonly DisplayService _display;
    private readonly NvScalingService _nvScaling;
    private readonly EdidOverrideService _edid;
    private readonly NvCustomDisplayService _nvCustom;
    private readonly ILog _log;

    public CustomResolutionCoordinator(DisplayService display, NvScalingService nvScaling,
        EdidOverrideService edid, NvCustomDisplayService nvCustom, ILog log)
    {
        _display = display;
        _nvScaling = nvScaling;
        _edid = edid;
        _nvCustom = nvCustom;
        _log = log;
    }

    /// <summary>
    /// A null device string is classified as empty, so a missing primary device is not treated as a
    /// single vendor by this check itself.
    /// </summary>
    public bool PanelOnNvidia => ScalingService.ClassifyVendor(_display.PrimaryDeviceString ?? "") == GpuVendor.Nvidia;

    /// <summary>NVAPI route is used on NVIDIA panels when nvapi64.dll is loadable.</summary>
    public bool UseNvapiRoute => PanelOnNvidia && _nvCustom.Available;

    /// <summary>True when either route has a custom resolution written (EDID override or driver entries).</summary>
    public bool HasActiveCustomResolution => _edid.ListCustom().Count > 0 || _nvCustom.ListCustomModes().Count > 0;

    /// <summary>
    /// Compares width and height only; the stored modes' refresh rate plays no part, so
    /// 1920x1080@144 matches a query for 1920x1080.
    /// </summary>
    public bool HasCustomResolution(int width, int height) =>
        _edid.ListCustom().Any(m => m.Width == width && m.Height == height) ||
        _nvCustom.ListCustomModes().Any(m => m.Width == width && m.Height == height);

    /// <summary>The sizes of the custom modes either route holds; refresh rate is not compared.</summary>
    public IEnumerable<(int Width, int Height)> CustomSizes =>
        _edid.ListCustom().Select(m => (m.Width, m.Height)).Concat(_nvCustom.ListCustomModes());

    /// <summary>
    /// True when either route holds a mode of any other size; with no custom modes, or only ones
    /// matching the given size, it is false.
    /// </summary>
    public bool HasOtherCustomResolution(int width, int height) =>
        _edid.ListCustom().Any(m => m.Width != width || m.Height != height) ||
        _nvCustom.ListCustomModes().Any(m => m.Width != width || m.Height != height);

    public CustomResolutionCreateResult Create(int width, int height, int refreshHz = 0)
    {
        bool nv = UseNvapiRoute;
        // A refresh of zero or less falls back to the native mode's frequency: refreshHz 0 with a
        // 60 Hz native mode gives rate 60. This value feeds the log and the EDID route, while the
        // NVIDIA route takes its rate from the timing below.
        int rate = refreshHz > 0 ? refreshHz : _display.NativeMode.Frequency;
        string? detail;
        bool ok;
        // Log the input entry plus the resolved per-route values (including which timing source the
        // NVAPI route is about to use — nativeTiming, else the EDID preferred DTD, else none).
        string timingSource = nv ? "none" : (_edid.Available ? "edid-dtd" : "none");
        _log.Line($"[stretch] CreateCustom: {width}x{height}@{rate} (panelOnNvidia={PanelOnNvidia} nvCustom={_nvCustom.Available} " +
            $"edid={_edid.Available} route={(nv ? "nvapi" : "edid")})");
        if (nv)
        {
            // Timing comes from the scaling service first. The EDID preferred timing is tried only
            // when that fails, and if both fail a null timing is passed on.
            NvApiNativeTiming? nativeTiming = _nvScaling.TryGetNativeTiming(out var nt) ? nt : null;
            string nvTimingSource = nativeTiming.HasValue ? "nvapi" : "none";
            if (!nativeTiming.HasValue)
            {
                var edid = _edid.Edid;
                if (edid != null && EdidEditor.TryGetPreferredTiming(edid,
                    out int hVisible, out int hFront, out int hSync, out int hTotal, out int vVisible, out int vFront, out int vSync, out int vTotal, out int edidRefreshHz))
                {
                    nativeTiming = new NvApiNativeTiming(hVisible, hFront, hSync, hTotal, vVisible, vFront, vSync, vTotal, edidRefreshHz, 1, 1);
                    nvTimingSource = "edid-dtd";
                }
            }
            // The override applies only to an explicit request, so a resolved timing keeps its own
            // rate when refreshHz is 0.
            if (nativeTiming.HasValue && refreshHz > 0)
            {
                // Use the requested rate instead of the panel's native one.
                nativeTiming = nativeTiming.Value with { RefreshHz = refreshHz };
            }
            _log.Line($"[stretch] CreateCustom nvapi route: timingSource={nvTimingSource}{(nativeTiming.HasValue ? $" native={nativeTiming.Value.HVisible}x{nativeTiming.Value.VVisible}@{nativeTiming.Value.RefreshHz} hTotal={nativeTiming.Value.HTotal} vTotal={nativeTiming.Value.VTotal}" : "")}");
            var edidBytes = _edid.Edid;
            // Built only when the EDID has at least 12 bytes; a shorter or missing EDID passes
            // null.
            byte[]? alts = edidBytes != null && edidBytes.Length >= 12
                ? new[] { edidBytes[10], edidBytes[11], edidBytes[8], edidBytes[9] } // monitor product (LE), week, year
                : null;
            ok = _nvCustom.SetActiveCustomMode(width, height, nativeTiming, alts, out detail);
            if (ok)
            {
                // Waits up to 30000 ms for the new size to appear. Adapter recovery runs whether
                // or not it appeared, and a timeout only adds a warning while ok stays true.
                bool enumerated = _display.WaitForModeEnumerated(width, height, 30000);
                _display.RecoverAfterAdapterRestart();
                if (!enumerated)
                    detail += "\n\nWarning: the mode was written but did not appear in the driver's mode list within 30s. A reboot may be required. If this repeats, report it (suspect pclk rounding or sync-polarity).";
            }
            timingSource = nvTimingSource;
        }
        else if (_edid.Available)
        {
            ok = _edid.AddResolutions(new[] { new EdidEditor.Mode(width, height, rate) }, out detail);
        }
        else
        {
            ok = false;
            detail = "Could not resolve the monitor's EDID to add a custom resolution (monitor class key not found).";
        }
        string route = nv ? "nvapi" : "edid";
        // The EDID service's strategy is read after AddResolutions, so it reflects that call.
        string strategy = nv ? "nvapi" : (_edid.Available ? _edid.LastStrategy : "none");
        _log.Line($"[stretch] CreateCustom returned ok={ok} route={route} strategy={strategy} timingSource={timingSource} detail={detail}");
        // On success the NVIDIA route refreshes the native device mode and the EDID route the mode
        // list; a failure leaves both untouched.
        if (ok)
        {
            if (nv)
            {
                _display.RefreshNativeDevMode();
            }
            else
            {
                _display.RefreshModes();
            }
        }
        // Every branch assigns detail, either through an out parameter or directly.
        return new CustomResolutionCreateResult(ok, detail!, route, strategy, timingSource);
    }

    public CustomResolutionRemoveResult Remove()
    {
        bool ok;
        string? detail;
        // The route is re-evaluated at this point, so only the currently chosen route's entries
        // are cleared; modes written by the other route stay.
        if (UseNvapiRoute)
        {
            ok = _nvCustom.RemoveAllCustom(out detail);
            if (ok)
            {
                _display.RecoverAfterAdapterRestart();
                _display.RefreshNativeDevMode();
            }
        }
        else
        {
            ok = _edid.RemoveAll(out detail);
        }
        if (ok)
        {
            // Runs after either route succeeds, so the NVIDIA branch refreshes both the native
            // device mode and the mode list.
            _display.RefreshModes();
        }
        return new CustomResolutionRemoveResult(ok, detail!);
    }
}
