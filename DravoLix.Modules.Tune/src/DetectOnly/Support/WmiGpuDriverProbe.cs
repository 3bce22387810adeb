using System;
using System.Collections.Generic;
using System.Management;

namespace DravoLix.Modules.Tune.Tweaks.DetectOnly.Support;

/// <summary>
/// Reads each display adapter's name, vendor, driver version and driver date from
/// Win32_VideoController via WMI.
///
/// Read-only and safe from any thread. Run from a background task rather than
/// on the UI thread.
/// </summary>
public sealed class WmiGpuDriverProbe : IGpuDriverProbe
{
    public static readonly WmiGpuDriverProbe Instance = new();

    /// <summary>
    /// Any WMI failure returns NotFound, so callers never see an exception. A query with no rows
    /// still counts as found, with an empty list.
    /// </summary>
    public GpuDriverProbeReading TryRead()
    {
        try
        {
            var adapters = new List<GpuDriverAdapterReading>();
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, PNPDeviceID, DriverVersion, DriverDate FROM Win32_VideoController");

            foreach (ManagementObject video in searcher.Get())
            {
                adapters.Add(new GpuDriverAdapterReading(
                    AdapterName: NullIfBlank(video["Name"] as string),
                    Vendor: GpuVendorParser.FromPnpDeviceId(video["PNPDeviceID"] as string),
                    WindowsDriverVersion: NullIfBlank(video["DriverVersion"] as string),
                    DriverDate: ToDate(video["DriverDate"] as string)));
            }

            return new GpuDriverProbeReading(Found: true, Adapters: adapters);
        }
        catch
        {
            return GpuDriverProbeReading.NotFound;
        }
    }

    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// DriverDate is a CIM_DATETIME string ("20240115000000.000000-000"); an unparsable value
    /// gives null rather than failing the whole read.
    /// </summary>
    private static DateTimeOffset? ToDate(string? cimDateTime)
    {
        if (string.IsNullOrWhiteSpace(cimDateTime))
        {
            return null;
        }

        try
        {
            return new DateTimeOffset(ManagementDateTimeConverter.ToDateTime(cimDateTime));
        }
        catch
        {
            return null;
        }
    }
}
