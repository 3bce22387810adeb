/*
 * Works out which GPU vendor drives the display and, for NVIDIA or AMD, writes a full-panel
 * scaling value into each matching display-class adapter registry key, with vendor-specific manual
 * instructions as the fallback. DetectVendor has to run first: it sets Vendor, which both
 * TrySetFullPanelScaling and ManualSteps read, and while Vendor is Unknown or Intel the registry
 * path returns Unsupported. The display hint, the probed video controllers and the registry
 * provider descriptions are all classified by the same keyword match in ClassifyVendor.
 */
using DravoLix.Core.Stretch.Support;

namespace DravoLix.Core.Stretch;

public sealed class ScalingService
{
    private const int ScalingFullPanel = 3;
    private readonly IGpuAdapterProbe _probe;
    private readonly IScalingRegistryFacade _registry;

    public GpuVendor Vendor { get; private set; }
    public string VendorName { get; private set; } = "Unknown GPU";

    public ScalingService(IGpuAdapterProbe probe, IScalingRegistryFacade registry)
    {
        _probe = probe;
        _registry = registry;
    }

    public void DetectVendor(string? displayAdapterHint = null)
    {
        // Prefer the hint from EnumDisplayDevices (the GPU actually driving the display).
        if (!string.IsNullOrWhiteSpace(displayAdapterHint))
        {
            // A hint that matches no vendor keyword sets nothing here, and the probed controllers
            // decide instead.
            var v = ClassifyVendor(displayAdapterHint);
            if (v != GpuVendor.Unknown)
            {
                Vendor = v;
                VendorName = displayAdapterHint;
                return;
            }
        }

        // Name and AdapterCompatibility are joined so either field can carry the vendor keyword,
        // and the reported name falls back to AdapterCompatibility when Name is blank.
        var candidates = _probe.ListVideoControllers()
            .Select(c => (Vendor: ClassifyVendor(c.Name + " " + c.AdapterCompatibility),
                          Name: string.IsNullOrWhiteSpace(c.Name) ? c.AdapterCompatibility : c.Name))
            .ToList();

        // Prefer discrete (NVIDIA/AMD) over Microsoft Basic/Intel when both present.
        var discrete = candidates
            .OrderByDescending(c => c.Vendor is GpuVendor.Nvidia or GpuVendor.Amd)
            .ThenByDescending(c => c.Vendor == GpuVendor.Intel)
            .FirstOrDefault(c => c.Vendor != GpuVendor.Unknown);

        // With no classified candidate, FirstOrDefault yields the default tuple, whose Name is
        // null, so this branch is skipped; Vendor then keeps whatever value it already had, and
        // only VendorName may change.
        if (discrete.Name != null && discrete.Vendor != GpuVendor.Unknown)
        {
            Vendor = discrete.Vendor;
            VendorName = discrete.Name;
        }
        else if (candidates.Count > 0 && !string.IsNullOrWhiteSpace(candidates[0].Name))
        {
            VendorName = candidates[0].Name;
        }
    }

    /// <summary>
    /// The order of the checks sets precedence, so a string containing both "nvidia" and "amd"
    /// classifies as Nvidia. Matching is a plain substring test on lowercased text, so a keyword
    /// inside a longer word also counts.
    /// </summary>
    public static GpuVendor ClassifyVendor(string s)
    {
        s = s.ToLowerInvariant();
        if (s.Contains("nvidia") || s.Contains("geforce") || s.Contains("rtx") || s.Contains("gtx")) return GpuVendor.Nvidia;
        if (s.Contains("amd") || s.Contains("radeon") || s.Contains("advanced micro")) return GpuVendor.Amd;
        if (s.Contains("intel")) return GpuVendor.Intel;
        return GpuVendor.Unknown;
    }

    /// <summary>Best-effort automatic scaling. Returns whether it could be applied via registry.</summary>
    public ScalingResult TrySetFullPanelScaling(out string detail)
    {
        detail = string.Empty;
        // Intel and Unknown return before any registry key is listed or touched.
        if (Vendor == GpuVendor.Unknown || Vendor == GpuVendor.Intel)
        {
            detail = "This vendor isn't supported by the automatic registry path. Use the manual steps below.";
            return ScalingResult.Unsupported;
        }

        int written = 0;
        var touched = new List<string>();
        // Only adapters whose provider and driver description classifies to the detected vendor
        // get the write; all others are skipped without a message.
        foreach (var adapter in _registry.ListDisplayClassAdapters())
        {
            var ven = ClassifyVendor(adapter.ProviderAndDriverDesc);
            if (ven != Vendor) continue;
            if (_registry.TrySetScaling(adapter.Sub, ScalingFullPanel, out var err))
            {
                written++;
                touched.Add(adapter.Sub);
            }
            else if (written == 0)
            {
                // While nothing has been written, each failure overwrites detail, so the last
                // error before the first success is kept; after a success, later errors are
                // ignored.
                detail = err;
            }
        }

        if (written > 0)
        {
            detail = "Wrote full-panel scaling to adapter key(s): " + string.Join(' ', touched) +
                     ". A display reset or sign-out may be required for it to take effect.";
            return ScalingResult.Written;
        }

        // NotWritten covers both the case of no matching adapter, where detail is still empty, and
        // the case where every write failed, where detail holds an error.
        if (string.IsNullOrEmpty(detail)) detail = "No matching display-adapter registry key was found for this vendor.";
        return ScalingResult.NotWritten;
    }

    /// <summary>
    /// Unknown, or any other value, gets the generic instruction.
    /// </summary>
    public string ManualSteps() => Vendor switch
    {
        GpuVendor.Nvidia =>
            "NVIDIA Control Panel → Adjust desktop size and position → Scaling: Full-screen → " +
            "Perform scaling on: GPU → Apply.",
        GpuVendor.Amd =>
            "AMD Software (Radeon) → Display → GPU Scaling: On → Scaling Mode: Full Panel → Apply.",
        GpuVendor.Intel =>
            "Intel Graphics Command Center → Display → General → Scaling: Stretch / Scale Full Screen → Apply.",
        _ => "Open your GPU control panel and set display scaling to 'Full-screen / Stretch' with " +
             "scaling performed on the GPU."
    };
}
