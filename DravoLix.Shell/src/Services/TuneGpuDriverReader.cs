using System;
using System.Collections.Generic;
using System.Linq;
using DravoLix.Core.Upkeep;
using DravoLix.Modules.Tune.Tweaks.DetectOnly.Support;

namespace DravoLix.Shell.Services;

/// <summary>
/// Maps the Tune module's GPU driver probe readings into the host's
/// <see cref="GpuDriverState"/> list: vendor, adapter name, Windows driver version and the
/// vendor's own version where the parser can derive it.
/// </summary>
public sealed class TuneGpuDriverReader : IGpuDriverReader
{
    private readonly IGpuDriverProbe _probe;

    public TuneGpuDriverReader(IGpuDriverProbe probe)
    {
        _probe = probe ?? throw new ArgumentNullException(nameof(probe));
    }

    public IReadOnlyList<GpuDriverState> Read()
    {
        try
        {
            GpuDriverProbeReading? reading = _probe.TryRead();
            // No reading and a reading that found nothing both give an empty list, the same result
            // as a probe failure.
            if (reading is null || !reading.Found)
            {
                return Array.Empty<GpuDriverState>();
            }

            return reading.Adapters
                .Select(a => new GpuDriverState(
                    VendorName(a.Vendor), a.AdapterName, a.WindowsDriverVersion,
                    GpuDriverVersionParser.ToVendorVersion(a.Vendor, a.WindowsDriverVersion)))
                .ToList();
        }
        catch (Exception)
        {
            // probe failure: report no drivers
            return Array.Empty<GpuDriverState>();
        }
    }

    /// <summary>
    /// Lowercase vendor keys; any vendor outside the three known ones reads as "unknown".
    /// </summary>
    private static string VendorName(GpuVendor vendor) => vendor switch
    {
        GpuVendor.Nvidia => "nvidia",
        GpuVendor.Amd => "amd",
        GpuVendor.Intel => "intel",
        _ => "unknown",
    };
}
