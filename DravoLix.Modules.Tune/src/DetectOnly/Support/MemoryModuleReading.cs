using System;
using System.Collections.Generic;

namespace DravoLix.Modules.Tune.Tweaks.DetectOnly.Support;

/// <summary>
/// Raw identity and speed information for one physical DIMM as read from the
/// operating system. Pure data; no interpretation beyond the classification of
/// the memory generation.
/// </summary>
/// <param name="Manufacturer">DIMM manufacturer name, or null where not reported.</param>
/// <param name="PartNumber">Manufacturer part number, or null where not reported.</param>
/// <param name="CapacityBytes">Module capacity in bytes, or null where not reported.</param>
/// <param name="ConfiguredSpeedMtps">The speed the memory is actually running at, in MT/s, or null where not reported.</param>
/// <param name="RatedSpeedMtps">The speed the module is rated for, in MT/s, or null where not reported.</param>
/// <param name="Generation">The memory generation reported by SMBIOS.</param>
public readonly record struct MemoryModuleReading(
    string? Manufacturer,
    string? PartNumber,
    long? CapacityBytes,
    int? ConfiguredSpeedMtps,
    int? RatedSpeedMtps,
    MemoryGeneration Generation);

/// <summary>
/// Raw hardware data captured about installed memory.
/// </summary>
/// <param name="Found">True when the module list was successfully read from the system.</param>
/// <param name="Modules">The installed modules. Empty when <paramref name="Found"/> is false.</param>
public sealed record MemoryProbeReading(
    bool Found,
    IReadOnlyList<MemoryModuleReading> Modules)
{
    /// <summary>The value returned when the module list could not be read.</summary>
    public static MemoryProbeReading NotFound { get; } =
        new(false, Array.Empty<MemoryModuleReading>());
}
