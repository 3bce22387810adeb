using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DravoLix.Core.Platform;
using DravoLix.Core.Stretch.Support;

namespace DravoLix.Core.Stretch;

/// <summary>
/// Windows display-mode enumeration and switching. The single boundary between the app and the
/// display driver: enumeration through <see cref="IDisplayApi.EnumerateModes"/>, switching through
/// test-then-apply, current-mode capture through <see cref="IDisplayApi.CaptureCurrentMode"/>, and
/// reverting to the native mode through <see cref="RevertToNative"/>.
///
/// Kept deliberately UI-agnostic: it raises no events and shows no UI.
/// </summary>
public sealed class DisplayService
{
    private readonly IDisplayApi _api;
    private readonly ILog _log;

    public string PrimaryDeviceName { get; private set; }
    public string PrimaryDeviceString { get; private set; } = "Primary Display";

    /// <summary>
    /// The monitor's native mode. This is what the desktop is restored to by <see cref="RevertToNative"/>.
    /// </summary>
    public RawDisplayMode NativeMode { get; private set; }

    /// <summary>
    /// What <see cref="NativeMode"/> was resolved by: "preferred" (the monitor's preferred
    /// resolution as reported by the display API) or "current" (fallback — the mode captured at
    /// startup).
    /// </summary>
    public string NativeSource { get; private set; } = "current";

    /// <summary>Full modes (resolution + bit depth + rate) supported by the primary display.</summary>
    public IReadOnlyList<RawDisplayMode> SupportedModes { get; private set; } = Array.Empty<RawDisplayMode>();

    /// <summary>What the display reports about how it's connected.</summary>
    public DisplayConnection Connection { get; private set; } = DisplayConnection.Unknown;

    public DisplayService(IDisplayApi api, ILog log)
    {
        _api = api;
        _log = log;
    }

    /// <summary>
    /// Capture the primary device name, current mode, and full mode catalogue, and resolve the
    /// native mode from them.
    /// </summary>
    public void Initialize()
    {
        if (_api.TryFindPrimaryDevice(out var name, out var displayString))
        {
            PrimaryDeviceName = name;
            PrimaryDeviceString = string.IsNullOrWhiteSpace(displayString) ? "Primary Display" : displayString;
        }
        else
        {
            // With no primary device found, the name is null and the calls below are made with a
            // null device.
            PrimaryDeviceName = null;
            PrimaryDeviceString = "Primary Display";
        }

        RawDisplayMode current = _api.CaptureCurrentMode(PrimaryDeviceName);
        SupportedModes = _api.EnumerateModes(PrimaryDeviceName);
        NativeMode = ResolveNative(current);
    }

    private RawDisplayMode ResolveNative(RawDisplayMode current)
    {
        // Reset on every resolve so a second Initialize never keeps a source or connection from an
        // earlier call when no preferred mode is reported now.
        NativeSource = "current";
        Connection = DisplayConnection.Unknown;

        // The monitor's preferred mode gives the native resolution regardless of the mode the
        // desktop is currently on.
        PreferredDisplayMode? preferred = _api.TryGetPreferredMode(PrimaryDeviceName);
        if (preferred is { } p)
        {
            Connection = p.Connection;
            // The desktop already sits at the preferred resolution, so the captured mode is
            // returned as is, keeping its bit depth and refresh rate rather than picking a new
            // one.
            if (current.Width == p.Width && current.Height == p.Height)
            {
                NativeSource = "preferred";
                return current;
            }

            // Fallback when the desktop is not at the preferred resolution: prefer the current bit
            // depth first, then the highest refresh rate. The preferred mode carries no bit depth
            // or rate of its own.
            RawDisplayMode native = SupportedModes
                .Where(m => m.Width == p.Width && m.Height == p.Height)
                .OrderByDescending(m => m.BitsPerPel == current.BitsPerPel)
                .ThenByDescending(m => m.Frequency)
                .FirstOrDefault();
            // FirstOrDefault yields default(RawDisplayMode) when nothing matches, so an
            // all-default result counts as "no supported mode at the preferred resolution" and the
            // captured current mode is used instead.
            if (native != default)
            {
                NativeSource = "preferred";
                _log.Line($"[stretch] native is {native.Width}x{native.Height} (monitor's preferred mode); desktop is at {current.Width}x{current.Height}");
                return native;
            }
        }

        return current;
    }

    /// <summary>Re-enumerate the primary display catalogue.</summary>
    public void RefreshModes()
    {
        SupportedModes = _api.EnumerateModes(PrimaryDeviceName);
    }

    public void RefreshPrimaryDevice()
    {
        if (_api.TryFindPrimaryDevice(out var name, out var displayString))
        {
            // Unlike Initialize, a failed or null lookup keeps the last known name and label, so a
            // device that disappears briefly during an adapter restart does not clear them.
            if (name != null) PrimaryDeviceName = name;
            if (!string.IsNullOrWhiteSpace(displayString)) PrimaryDeviceString = displayString;
        }
    }

    /// <summary>
    /// Replace <see cref="NativeMode"/> with the highest-refresh supported mode at the native
    /// resolution. If no supported mode matches, the cached value is left untouched.
    /// </summary>
    public void RefreshNativeDevMode()
    {
        RawDisplayMode best = SupportedModes
            .Where(m => m.Width == NativeMode.Width && m.Height == NativeMode.Height)
            .OrderByDescending(m => m.Frequency)
            .FirstOrDefault();
        // Same all-default check as in ResolveNative. When no mode matches, the cached NativeMode
        // is left as it was.
        if (best != default) NativeMode = best;
    }

    /// <summary>
    /// Poll until the driver accepts the highest-refresh supported mode at the given resolution,
    /// re-reading the primary device and mode catalogue before each attempt. Returns the mode that
    /// was applied on success, or null on timeout (25 attempts, 400ms apart).
    /// </summary>
    public RawDisplayMode? WaitForReadyAndApply(int width, int height)
    {
        const int maxAttempts = 25;   // ~10s at 400ms
        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            // Sleeps before the first attempt too, giving the driver time after a restart before
            // it is queried. Worst case is 25 × 400ms, about 10s, plus the time the enumerate and
            // apply calls take.
            Thread.Sleep(400);
            RefreshPrimaryDevice();
            SupportedModes = _api.EnumerateModes(PrimaryDeviceName);
            // Highest-refresh mode at the target resolution currently enumerated.
            RawDisplayMode? candidate = SupportedModes
                .Where(m => m.Width == width && m.Height == height)
                .OrderByDescending(m => m.Frequency)
                .Cast<RawDisplayMode?>().FirstOrDefault();
            if (candidate is { } mode)
            {
                // A mode can be enumerated yet still be refused while the adapter settles, so a
                // failed apply only moves on to the next attempt.
                if (Apply(mode).Success)
                {
                    return mode;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Poll until the driver enumerates a mode at the given resolution. Returns false once the
    /// budget is spent rather than waiting indefinitely for a mode that is absent.
    /// </summary>
    public bool WaitForModeEnumerated(int width, int height, int budgetMs = 12000)
    {
        int elapsed = 0;
        while (true)
        {
            // Enumerates before checking the budget, so a budget of zero or less still makes
            // exactly one check. With the default 12000ms that is up to 31 checks, because elapsed
            // counts only the sleeps.
            RefreshPrimaryDevice();
            SupportedModes = _api.EnumerateModes(PrimaryDeviceName);
            if (SupportedModes.Any(m => m.Width == width && m.Height == height))
            {
                return true;
            }
            if (elapsed >= budgetMs)
            {
                return false;
            }
            Thread.Sleep(400);
            elapsed += 400;
        }
    }

    /// <summary>Recover from an adapter/display restart: wait for the native resolution to become available and apply it.</summary>
    public RawDisplayMode RecoverAfterAdapterRestart()
    {
        RawDisplayMode? ready = WaitForReadyAndApply(NativeMode.Width, NativeMode.Height);
        if (ready is { } mode)
        {
            // NativeMode is replaced only when the apply succeeded. On timeout the cached native
            // mode is returned unchanged even though the desktop may not be on it.
            NativeMode = mode;
        }
        return NativeMode;
    }

    /// <summary>Every physically attached display, including inactive ones.</summary>
    public IReadOnlyList<DisplayAdapterInfo> ListAttachedDisplays()
    {
        return _api.ListAttachedDisplays();
    }

    /// <summary>
    /// Capture the given display's current mode without changing <see cref="NativeMode"/>.
    /// </summary>
    public RawDisplayMode CaptureCurrentMode(string device)
    {
        return _api.CaptureCurrentMode(device);
    }

    /// <summary>
    /// Pick one supported mode for each candidate (width,height) the driver advertises, preferring
    /// 32-bit colour, then the native refresh rate, then the highest refresh rate. Candidates with no
    /// supported mode are skipped.
    /// </summary>
    public List<RawDisplayMode> GetAvailableStretchModes(IEnumerable<(int Width, int Height)> candidates)
    {
        var available = new List<RawDisplayMode>();
        foreach ((int width, int height) in candidates)
        {
            List<RawDisplayMode> candidatesAtThisResolution = SupportedModes
                .Where(m => m.Width == width && m.Height == height)
                .ToList();
            if (candidatesAtThisResolution.Count == 0)
            {
                continue;
            }

            // First is safe here because an empty list was skipped above. The ordering is a
            // preference, not a filter, so a 16-bit or odd-rate mode is still picked when it is
            // the only one at that resolution.
            RawDisplayMode picked = candidatesAtThisResolution
                .OrderByDescending(m => m.BitsPerPel == 32)
                .ThenByDescending(m => m.Frequency == NativeMode.Frequency)
                .ThenByDescending(m => m.Frequency)
                .First();
            available.Add(picked);
        }
        return available;
    }

    /// <summary>Test a mode with the driver and, if the test succeeds, apply it.</summary>
    public DisplayApplyResult Apply(RawDisplayMode mode)
    {
        // The test call runs first so that a mode the driver rejects never reaches the apply call
        // and never leaves the desktop partly changed.
        DisplayChangeOutcome test = _api.TestChange(PrimaryDeviceName, mode);
        if (test != DisplayChangeOutcome.Successful)
        {
            _log.Line($"[stretch] Apply test rejected {mode.Width}x{mode.Height}@{mode.Frequency}: {test}");
            return DisplayApplyResult.Fail($"This mode was rejected by the display driver ({Describe(test)}).", test);
        }

        DisplayChangeOutcome apply = _api.ApplyChange(PrimaryDeviceName, mode);
        switch (apply)
        {
            case DisplayChangeOutcome.Successful:
                return DisplayApplyResult.Ok($"Applied {StretchDisplayMode.ResolutionLabel(mode)} ({StretchDisplayMode.AspectLabel(mode)}).", apply);
            // Treated as a failure because the mode is not live yet, even though the driver
            // accepted it.
            case DisplayChangeOutcome.RestartRequired:
                return DisplayApplyResult.Fail("This change requires a restart to take effect.", apply);
            default:
                return DisplayApplyResult.Fail($"Failed to apply mode ({Describe(apply)}).", apply);
        }
    }

    /// <summary>
    /// Revert to the native mode by applying <see cref="NativeMode"/>.
    /// </summary>
    public DisplayApplyResult RevertToNative()
    {
        return Apply(NativeMode);
    }

    /// <summary>Human-readable description of a driver apply outcome, for status messages.</summary>
    public static string Describe(DisplayChangeOutcome outcome) => outcome switch
    {
        DisplayChangeOutcome.Successful => "successful",
        DisplayChangeOutcome.RestartRequired => "restart required",
        DisplayChangeOutcome.BadMode => "mode not supported",
        DisplayChangeOutcome.BadFlags => "bad flags",
        DisplayChangeOutcome.BadParam => "bad parameter",
        DisplayChangeOutcome.NotUpdated => "could not write to registry",
        DisplayChangeOutcome.BadDualView => "unsupported in dual-view",
        _ => "failed",
    };
}
