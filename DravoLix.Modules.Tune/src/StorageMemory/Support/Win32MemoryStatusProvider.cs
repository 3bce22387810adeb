/*
 * Reads installed and available physical memory through a P/Invoke call to GlobalMemoryStatusEx. A
 * sequential struct mirrors the native layout, and only its two physical-memory fields are copied
 * into the result. Both a false return and any thrown exception become null.
 */
using System.Runtime.InteropServices;

namespace DravoLix.Modules.Tune.Tweaks.StorageMemory.Support;

/// <summary>Installed and currently available physical memory, in bytes.</summary>
public sealed record PhysicalMemoryReading(ulong TotalBytes, ulong AvailableBytes);

/// <summary>
/// Production <see cref="IMemoryStatusProvider"/> over <c>GlobalMemoryStatusEx</c> (kernel32.dll).
/// A failed call returns null rather than throwing.
/// </summary>
public sealed class Win32MemoryStatusProvider : IMemoryStatusProvider
{
    public static readonly Win32MemoryStatusProvider Instance = new();

    /// <inheritdoc/>
    public PhysicalMemoryReading? TryRead()
    {
        try
        {
            // The API requires Length to be set to the struct size before the call; with seven
            // ulongs after two uints that is 64 bytes.
            var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            return GlobalMemoryStatusEx(ref status)
                ? new PhysicalMemoryReading(status.TotalPhys, status.AvailPhys)
                : null;
        }
        catch
        {
            // This also covers the case where kernel32 or its export cannot be loaded, for example
            // off Windows.
            return null;
        }
    }

    /// <summary>
    /// Field order and widths must match the native struct exactly; moving or resizing any field
    /// would shift TotalPhys and AvailPhys.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    /// <summary>
    /// MarshalAs Bool maps the native 4-byte BOOL result onto a C# bool.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
}
