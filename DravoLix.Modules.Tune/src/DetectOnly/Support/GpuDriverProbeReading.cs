using System;
using System.Collections.Generic;

namespace DravoLix.Modules.Tune.Tweaks.DetectOnly.Support;

/// <summary>
/// Raw driver data about one display adapter.
/// </summary>
/// <param name="AdapterName">The adapter's friendly name.</param>
/// <param name="Vendor">The classified vendor.</param>
/// <param name="WindowsDriverVersion">The driver version as Windows reports it (e.g. 31.0.15.5222), or null.</param>
/// <param name="DriverDate">The driver's date, or null where not reported.</param>
public readonly record struct GpuDriverAdapterReading(
    string? AdapterName,
    GpuVendor Vendor,
    string? WindowsDriverVersion,
    DateTimeOffset? DriverDate);

/// <summary>
/// Raw driver data captured about the display adapters.
/// </summary>
/// <param name="Found">True when the adapter list was successfully read.</param>
/// <param name="Adapters">The reported adapters. Empty when <paramref name="Found"/> is false.</param>
public sealed record GpuDriverProbeReading(
    bool Found,
    IReadOnlyList<GpuDriverAdapterReading> Adapters)
{
    /// <summary>The value returned when the data could not be read.</summary>
    public static GpuDriverProbeReading NotFound { get; } =
        new(false, Array.Empty<GpuDriverAdapterReading>());
}
