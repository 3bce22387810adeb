/*
 * Queries WMI for installed memory modules and turns each Win32_PhysicalMemory row into a
 * MemoryModuleReading. Every raw property passes through a small converter that yields null or
 * Unknown instead of throwing. TryRead is the only public entry point and needs no setup
 * beforehand. The class holds no mutable state, so the single Instance can be reused. If the query
 * or the iteration fails, any partial results are discarded and NotFound is returned, while a bad
 * individual property only blanks that one field.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace DravoLix.Modules.Tune.Tweaks.DetectOnly.Support;

/// <summary>
/// Reads installed memory modules from Win32_PhysicalMemory via WMI.
///
/// SMBIOSMemoryType 24 = DDR3, 26 = DDR4, 34 = DDR5.
///
/// Read-only and safe from any thread. Run from a background task rather than
/// on the UI thread.
/// </summary>
public sealed class WmiMemoryProfileProbe : IMemoryProfileProbe
{
    public static readonly WmiMemoryProfileProbe Instance = new();

    private const ushort SmbiosDdr3 = 24;
    private const ushort SmbiosDdr4 = 26;
    private const ushort SmbiosDdr5 = 34;

    public MemoryProbeReading TryRead()
    {
        try
        {
            var modules = new List<MemoryModuleReading>();
            using var searcher = new ManagementObjectSearcher(
                "SELECT Manufacturer, PartNumber, Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType " +
                "FROM Win32_PhysicalMemory");

            // Rows are added in whatever order WMI yields them, and an empty result still counts
            // as Found with no modules.
            foreach (ManagementObject mo in searcher.Get())
            {
                modules.Add(new MemoryModuleReading(
                    Manufacturer: NullIfBlank(mo["Manufacturer"] as string),
                    PartNumber: NullIfBlank(mo["PartNumber"] as string),
                    CapacityBytes: ToInt64(mo["Capacity"]),
                    ConfiguredSpeedMtps: ToPositiveInt32(mo["ConfiguredClockSpeed"]),
                    RatedSpeedMtps: ToPositiveInt32(mo["Speed"]),
                    Generation: ToGeneration(mo["SMBIOSMemoryType"])));
            }

            return new MemoryProbeReading(Found: true, Modules: modules);
        }
        catch
        {
            return MemoryProbeReading.NotFound;
        }
    }

    /// <summary>
    /// Trims the values it keeps, so " Acme " becomes "Acme", and whitespace-only or null text
    /// becomes null.
    /// </summary>
    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static long? ToInt64(object? value)
    {
        try
        {
            // Conversion uses the invariant culture, and a value that cannot be converted or
            // exceeds the long range returns null instead of failing the whole module. Unlike
            // speeds, zero capacity is kept as is.
            return value is null ? null : Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Speed readings are null rather than zero where WMI does not report them;
    /// a zero reading would otherwise imply the memory ran at no speed at all.
    /// </summary>
    private static int? ToPositiveInt32(object? value)
    {
        try
        {
            if (value is null)
            {
                return null;
            }

            var number = Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
            // For example, 3200 stays 3200, while 0 or a negative number becomes null.
            return number > 0 ? number : null;
        }
        catch
        {
            return null;
        }
    }

    private static MemoryGeneration ToGeneration(object? smbiosMemoryType)
    {
        try
        {
            if (smbiosMemoryType is null)
            {
                return MemoryGeneration.Unknown;
            }

            // A code outside the ushort range throws and falls through to Unknown, as does any
            // code not matched below.
            var code = Convert.ToUInt16(smbiosMemoryType, System.Globalization.CultureInfo.InvariantCulture);
            return code switch
            {
                SmbiosDdr3 => MemoryGeneration.Ddr3,
                SmbiosDdr4 => MemoryGeneration.Ddr4,
                SmbiosDdr5 => MemoryGeneration.Ddr5,
                _ => MemoryGeneration.Unknown
            };
        }
        catch
        {
            return MemoryGeneration.Unknown;
        }
    }
}
