using System;
using System.Collections.Generic;

namespace DravoLix.Modules.Tune.Tweaks.DetectOnly.Support;

/// <summary>
/// Raw data about one display adapter's addressable memory windows.
/// </summary>
/// <param name="AdapterName">The adapter's friendly name.</param>
/// <param name="Vendor">The classified vendor.</param>
/// <param name="LargestMemoryWindowBytes">
/// The largest addressable memory window, in bytes, or null where none was reported.
/// </param>
/// <param name="MemoryWindowCount">How many memory windows the adapter reports.</param>
public readonly record struct GpuMemoryWindowReading(
    string? AdapterName,
    GpuVendor Vendor,
    long? LargestMemoryWindowBytes,
    int MemoryWindowCount);

/// <summary>
/// Raw hardware data captured about display adapter memory windows.
/// </summary>
/// <param name="Found">True when the memory window data was successfully read.</param>
/// <param name="Adapters">The reported adapters. Empty when <paramref name="Found"/> is false.</param>
public sealed record ResizableBarProbeReading(
    bool Found,
    IReadOnlyList<GpuMemoryWindowReading> Adapters)
{
    /// <summary>The value returned when the data could not be read.</summary>
    public static ResizableBarProbeReading NotFound { get; } =
        new(false, Array.Empty<GpuMemoryWindowReading>());
}
