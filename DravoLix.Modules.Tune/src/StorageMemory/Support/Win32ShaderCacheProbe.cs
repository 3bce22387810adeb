using System;
using System.Collections.Generic;
using System.IO;

namespace DravoLix.Modules.Tune.Tweaks.StorageMemory.Support;

/// <summary>
/// A shader-cache location confirmed to exist, and how much space it occupies.
/// </summary>
/// <param name="Label">A friendly name for UI and reports, e.g. "NVIDIA DirectX".</param>
/// <param name="FullName">The fully-qualified directory path.</param>
/// <param name="SizeBytes">Total bytes across every file beneath <paramref name="FullName"/>,
/// or null if the walk could not complete (e.g. a permissions error partway through).</param>
public sealed record ShaderCacheLocation(string Label, string FullName, long? SizeBytes);

/// <summary>
/// The outcome of reading the known vendor/DirectX shader-cache locations: whether anything was
/// found at all, and the concrete directories that were. Split out of the probe so the
/// enumeration step can be exercised with plain data, with no filesystem involved.
/// </summary>
public sealed record ShaderCacheReading(bool Found, IReadOnlyList<ShaderCacheLocation> Locations)
{
    /// <summary>The reading representing no usable input at all - the safe default.</summary>
    public static ShaderCacheReading NotFound { get; } =
        new(false, Array.Empty<ShaderCacheLocation>());
}

/// <summary>
/// Real Windows implementation of <see cref="IShaderCacheProbe"/>: checks each known location
/// under <c>%LOCALAPPDATA%</c> with <see cref="Directory.Exists(string)"/>, and sizes whatever it finds.
/// </summary>
public sealed class Win32ShaderCacheProbe : IShaderCacheProbe
{
    /// <summary>Shared instance; the probe is stateless, so one is enough.</summary>
    public static readonly Win32ShaderCacheProbe Instance = new();

    // Relative to %LOCALAPPDATA%. Roots are deliberately known and conservative - NVIDIA's own
    // DXCache/GLCache, AMD's DxCache/DxcCache/GLCache, Intel's ShaderCache, and the Windows
    // CacheManager's D3DSCache - rather than a guess-and-recurse across the whole profile.
    private static readonly (string Label, string RelativePath)[] KnownCaches =
    {
        ("NVIDIA DirectX", @"NVIDIA\DXCache"),
        ("NVIDIA OpenGL/Vulkan", @"NVIDIA\GLCache"),
        ("AMD DirectX", @"AMD\DxCache"),
        ("AMD DirectX (DXC)", @"AMD\DxcCache"),
        ("AMD OpenGL/Vulkan", @"AMD\GLCache"),
        ("Intel", @"Intel\ShaderCache"),
        ("DirectX (D3DSCache)", "D3DSCache"),
    };

    /// <inheritdoc />
    public ShaderCacheReading Scan()
    {
        try
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Path.Combine with an empty root would return the bare relative paths, and
            // Directory.Exists would then test them against the current working directory instead
            // of the profile.
            if (string.IsNullOrEmpty(localAppData)) return ShaderCacheReading.NotFound;

            var found = new List<ShaderCacheLocation>();
            foreach (var (label, relativePath) in KnownCaches)
            {
                var candidate = Path.Combine(localAppData, relativePath);
                // Only directories that exist are listed, in KnownCaches order. Absent vendor
                // folders are skipped without any entry.
                if (!Directory.Exists(candidate)) continue;

                // A null size from TryMeasure still keeps the location, so a folder that could not
                // be sized is reported rather than dropped.
                found.Add(new ShaderCacheLocation(label, candidate, TryMeasure(candidate)));
            }

            return new ShaderCacheReading(true, found);
        }
        catch
        {
            // LOCALAPPDATA could not be resolved by this profile - treat as "nothing found", never
            // as a licence to fabricate a cache to clear.
            return ShaderCacheReading.NotFound;
        }
    }

    /// <summary>
    /// Best-effort total size of a directory by walking its files. Returns null rather than
    /// throwing if the walk is interrupted, so a permissions error somewhere inside a vendor's
    /// cache tree cannot make the whole Scan fail and hide the locations it already found.
    /// </summary>
    private static long? TryMeasure(string path)
    {
        try
        {
            long total = 0;
            // Any failure anywhere in the walk discards the running total and yields null rather
            // than a partial size. This includes a file deleted between enumeration and the Length
            // read.
            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                total += new FileInfo(file).Length;
            }

            // Zero is a real answer here, meaning an existing but empty cache tree, and is
            // distinct from null.
            return total;
        }
        catch
        {
            return null;
        }
    }
}
