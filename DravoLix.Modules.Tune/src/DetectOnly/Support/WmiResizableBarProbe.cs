using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace DravoLix.Modules.Tune.Tweaks.DetectOnly.Support;

/// <summary>
/// Reads the addressable memory windows a display adapter exposes to the CPU
/// from Win32_VideoController and, for each adapter, its Win32_DeviceMemoryAddress
/// entries.
///
/// Read-only and safe from any thread. Run from a background task rather than
/// on the UI thread.
/// </summary>
public sealed class WmiResizableBarProbe : IResizableBarProbe
{
    public static readonly WmiResizableBarProbe Instance = new();

    public ResizableBarProbeReading TryRead()
    {
        try
        {
            var adapters = new List<GpuMemoryWindowReading>();

            using var videoSearcher = new ManagementObjectSearcher(
                "SELECT Name, PNPDeviceID FROM Win32_VideoController");

            foreach (ManagementObject video in videoSearcher.Get())
            {
                var pnpDeviceId = video["PNPDeviceID"] as string;
                // Failures here stay inside ReadMemoryWindowSizes, so an adapter with unreadable
                // windows is still listed, with a count of zero.
                var windows = ReadMemoryWindowSizes(pnpDeviceId);

                adapters.Add(new GpuMemoryWindowReading(
                    AdapterName: NullIfBlank(video["Name"] as string),
                    Vendor: GpuVendorParser.FromPnpDeviceId(pnpDeviceId),
                    LargestMemoryWindowBytes: windows.Count > 0 ? windows.Max() : null,
                    MemoryWindowCount: windows.Count));
            }

            return new ResizableBarProbeReading(Found: true, Adapters: adapters);
        }
        catch
        {
            return ResizableBarProbeReading.NotFound;
        }
    }

    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Returns the byte size of each memory window mapped for the adapter,
    /// derived from the Win32_DeviceMemoryAddress rows associated with the
    /// adapter's PnP entity. A window spans StartingAddress to EndingAddress
    /// inclusive, so its size is the difference plus one.
    /// </summary>
    private static List<long> ReadMemoryWindowSizes(string? pnpDeviceId)
    {
        var sizes = new List<long>();
        // Without a PnP id there is no object path to associate from, so the adapter reports no
        // windows.
        if (string.IsNullOrWhiteSpace(pnpDeviceId))
        {
            return sizes;
        }

        try
        {
            var query = BuildAssociatorsQuery(pnpDeviceId);
            using var searcher = new ManagementObjectSearcher(query);
            foreach (ManagementObject mo in searcher.Get())
            {
                var start = mo["StartingAddress"];
                var end = mo["EndingAddress"];
                if (start is null || end is null)
                {
                    continue;
                }

                // Example: start 0xE0000000 and end 0xEFFFFFFF give 0x10000000, or 268,435,456
                // bytes. An address above Int64 range throws and ends the loop.
                var size = Convert.ToInt64(end, System.Globalization.CultureInfo.InvariantCulture)
                         - Convert.ToInt64(start, System.Globalization.CultureInfo.InvariantCulture)
                         + 1;
                // Rows whose end lies below start give a non-positive size and are dropped.
                if (size > 0)
                {
                    sizes.Add(size);
                }
            }
        }
        catch
        {
            // Swallow; the windows collected so far are returned.
        }

        return sizes;
    }

    /// <summary>
    /// Double quotes are escaped too, so the id cannot close the quoted DeviceID literal early. For
    /// example, A\B becomes A\\B.
    /// </summary>
    internal static string BuildAssociatorsQuery(string pnpDeviceId)
    {
        // Backslashes must be doubled inside the WMI object path literal.
        var escaped = pnpDeviceId
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal);
        // Doubled braces in the interpolated string emit the literal braces around the object
        // path.
        return $"ASSOCIATORS OF {{Win32_PnPEntity.DeviceID=\"{escaped}\"}} " +
               "WHERE ResultClass=Win32_DeviceMemoryAddress";
    }
}
