using System;

namespace DravoLix.Modules.Tune.Tweaks.DetectOnly.Support;

/// <summary>
/// Classifies a display adapter's vendor from the PCI vendor id in its PnP device id
/// (for example <c>PCI\VEN_10DE&amp;DEV_2684&amp;...</c>).
/// </summary>
public static class GpuVendorParser
{
    /// <summary>
    /// 10DE is NVIDIA, 1002 and 1022 are AMD, 8086 is Intel. A missing id, an id without a
    /// VEN_ token (e.g. ROOT\BASICDISPLAY) or any other vendor gives Unknown.
    /// </summary>
    public static GpuVendor FromPnpDeviceId(string? pnpDeviceId)
    {
        if (string.IsNullOrWhiteSpace(pnpDeviceId))
        {
            return GpuVendor.Unknown;
        }

        int index = pnpDeviceId.IndexOf("VEN_", StringComparison.OrdinalIgnoreCase);
        if (index < 0 || index + 8 > pnpDeviceId.Length)
        {
            return GpuVendor.Unknown;
        }

        return pnpDeviceId.Substring(index + 4, 4).ToUpperInvariant() switch
        {
            "10DE" => GpuVendor.Nvidia,
            "1002" or "1022" => GpuVendor.Amd,
            "8086" => GpuVendor.Intel,
            _ => GpuVendor.Unknown,
        };
    }
}
