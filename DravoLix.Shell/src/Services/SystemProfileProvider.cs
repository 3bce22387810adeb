using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using DravoLix.Core.Advisor;
using DravoLix.Core.Checkup;

namespace DravoLix.Shell.Services;

/// <summary>
/// Reads each hardware part once per instance and caches it; only the OS, vendor, GPU model, RAM
/// total and drive type come fresh from the context on every call.
/// </summary>
public sealed class SystemProfileProvider : ISystemProfileProvider
{
    // The display adapter device class; only its four-digit subkeys are adapter instances.
    private const string DisplayClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    /// <summary>
    /// Each Lazy runs its probe on first use and keeps that result, including a failed (zero or
    /// "unknown") one, for the life of the instance.
    /// </summary>
    private readonly Lazy<(string Name, int Cores, int Logical)> _cpu;
    private readonly Lazy<IReadOnlyList<(string Model, long Bytes)>> _vram;
    private readonly Lazy<(int SlotsPopulated, int SpeedMhz)> _ram;
    private readonly Lazy<(int Width, int Height, int DisplayHz, int MaxRefreshHz)> _display;
    private readonly IAdvisorSystemContextProvider _context;

    public SystemProfileProvider(IAdvisorSystemContextProvider context)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _cpu = new(ComputeCpu);
        _vram = new(ReadAdapterMemory);
        _ram = new(ComputeRam);
        _display = new(ComputeDisplay);
    }

    public SystemProfile GetProfile()
    {
        var context = _context.GetContext();
        var cpu = _cpu.Value;
        var ram = _ram.Value;
        var display = _display.Value;
        // The live refresh rate first, falling back to the context's reading when it reads zero.
        return new(context.Os, context.CpuVendor, cpu.Name, cpu.Cores, cpu.Logical, context.GpuVendor,
            context.GpuModel, PickVramGb(_vram.Value, context.GpuModel), context.RamGb,
            ram.SlotsPopulated, ram.SpeedMhz, display.DisplayHz > 0 ? display.DisplayHz : context.DisplayHz,
            display.MaxRefreshHz, display.Width, display.Height, context.DriveType);
    }

    private static (string Name, int Cores, int Logical) ComputeCpu()
    {
        try
        {
            string? name = null;
            int cores = 0;
            int logical = 0;
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor");
            foreach (System.Management.ManagementBaseObject obj in searcher.Get())
            {
                // Only the first socket's name is kept, while cores and logical processors add up
                // across sockets, so a two-socket board reports the sum of both.
                name ??= NormalizeCpuName(obj["Name"] as string);
                cores += ToInt(obj["NumberOfCores"]);
                logical += ToInt(obj["NumberOfLogicalProcessors"]);
            }

            return (name ?? "unknown", cores, logical);
        }
        catch
        {
            return ("unknown", 0, 0);
        }
    }

    /// <summary>Collapses the runs of spaces WMI pads the brand string with, so the name shows
    /// as one clean line.</summary>
    public static string? NormalizeCpuName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        return string.Join(' ', raw.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>One (driver description, dedicated-memory bytes) pair per adapter in the display
    /// class that reports both.</summary>
    private static IReadOnlyList<(string Model, long Bytes)> ReadAdapterMemory()
    {
        var adapters = new List<(string Model, long Bytes)>();
        try
        {
            using RegistryKey? display = Registry.LocalMachine.OpenSubKey(DisplayClassKey);
            if (display is null)
            {
                return adapters;
            }

            foreach (string subKeyName in display.GetSubKeyNames())
            {
                // Skips sibling keys such as Configuration and Properties; a name like "0001"
                // passes, "Properties" does not.
                if (subKeyName.Length != 4 || !subKeyName.All(char.IsDigit))
                {
                    continue;
                }

                using RegistryKey? adapter = display.OpenSubKey(subKeyName);
                // An unreadable or zero size leaves the adapter out, so a zero never competes in
                // the later maximum.
                long bytes = ParseQword(adapter?.GetValue("HardwareInformation.qwMemorySize"));
                string? model = adapter?.GetValue("DriverDesc") as string;
                if (bytes > 0 && !string.IsNullOrWhiteSpace(model))
                {
                    adapters.Add((model, bytes));
                }
            }
        }
        catch
        {
            // missing or locked key: no dedicated-memory reading
        }

        return adapters;
    }

    // Drivers store the memory size as a QWORD or as binary data; a 4-byte value or a DWORD is
    // read as unsigned rather than dropped.
    public static long ParseQword(object? value) => value switch
    {
        long qword => qword,
        byte[] { Length: >= 8 } bytes => BitConverter.ToInt64(bytes, 0),
        byte[] { Length: >= 4 } bytes => BitConverter.ToUInt32(bytes, 0),
        int dword => unchecked((uint)dword),
        _ => 0L,
    };

    // The dedicated memory in whole GiB, 0 when no adapter reports one. Adapters whose driver
    // description matches the reported GPU model are preferred; with no match the largest of all wins.
    public static int PickVramGb(IReadOnlyList<(string Model, long Bytes)> adapters, string gpuModel)
    {
        if (adapters.Count == 0)
        {
            return 0;
        }

        IReadOnlyList<(string Model, long Bytes)> pool =
            adapters.Where(a => string.Equals(a.Model, gpuModel, StringComparison.OrdinalIgnoreCase)).ToList() is { Count: > 0 } named
                ? named
                : adapters;
        // Bytes over 1024^3, rounded half away from zero: 8589934592 bytes gives 8, and 2.5 GiB
        // gives 3.
        return (int)Math.Round(pool.Max(a => a.Bytes) / (1024.0 * 1024.0 * 1024.0), MidpointRounding.AwayFromZero);
    }

    private static (int SlotsPopulated, int SpeedMhz) ComputeRam()
    {
        try
        {
            int slots = 0;
            int speed = 0;
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT ConfiguredClockSpeed, Speed FROM Win32_PhysicalMemory");
            foreach (System.Management.ManagementBaseObject obj in searcher.Get())
            {
                slots++;
                // ConfiguredClockSpeed is the speed the modules run at; Speed is the vendor rating
                // some drivers report instead. Keep the fastest of the sticks.
                speed = Math.Max(speed, PickRamSpeed(ToInt(obj["ConfiguredClockSpeed"]), ToInt(obj["Speed"])));
            }

            return (slots, speed);
        }
        catch
        {
            return (0, 0);
        }
    }

    // The speed for one module, zero when the driver gives neither. ConfiguredClockSpeed wins
    // outright when present; the rated Speed is the fallback only.
    public static int PickRamSpeed(int configured, int rated) => configured > 0 ? configured : Math.Max(rated, 0);

    private static (int Width, int Height, int DisplayHz, int MaxRefreshHz) ComputeDisplay()
    {
        try
        {
            DevMode current = NewDevMode();
            // Without a current mode there is no resolution to match refresh rates against, so the
            // whole reading is zero.
            if (!EnumDisplaySettings(null, EnumCurrentSettings, ref current))
            {
                return (0, 0, 0, 0);
            }

            var modes = new List<(int W, int H, int Hz)>();
            // Enumeration ends at the first index the call rejects; the 4096 cap bounds the loop
            // if a driver never rejects one.
            for (int index = 0; index < 4096; index++)
            {
                DevMode mode = NewDevMode();
                if (!EnumDisplaySettings(null, index, ref mode))
                {
                    break;
                }

                modes.Add((mode.dmPelsWidth, mode.dmPelsHeight, mode.dmDisplayFrequency));
            }

            // A frequency of 0 or 1 is the hardware-default marker rather than a real rate, so it
            // becomes 0 and GetProfile falls back to the context's rate.
            int hz = current.dmDisplayFrequency > 1 ? current.dmDisplayFrequency : 0;
            return (current.dmPelsWidth, current.dmPelsHeight, hz,
                MaxRefreshAt(modes, current.dmPelsWidth, current.dmPelsHeight, hz));
        }
        catch
        {
            return (0, 0, 0, 0);
        }
    }

    // The highest refresh any enumerated mode offers at the given resolution, never below the
    // current rate.
    public static int MaxRefreshAt(IEnumerable<(int W, int H, int Hz)> modes, int width, int height, int currentHz) =>
        Math.Max(modes.Where(m => m.W == width && m.H == height && m.Hz > 1).Select(m => m.Hz).DefaultIfEmpty(0).Max(), currentHz);

    private static int ToInt(object? value)
    {
        try
        {
            return value is null ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }
        catch
        {
            return 0;
        }
    }

    #region EnumDisplaySettings

    // Mode index that asks for the display's current settings.
    private const int EnumCurrentSettings = -1;

    [DllImport("user32.dll", CharSet = CharSet.Ansi)]
    private static extern bool EnumDisplaySettings(string? deviceName, int modeNum, ref DevMode devMode);

    /// <summary>
    /// The API reads dmSize to know which layout it was handed, so every struct passed in must
    /// carry it.
    /// </summary>
    private static DevMode NewDevMode() => new() { dmSize = (short)Marshal.SizeOf<DevMode>() };

    /// <summary>
    /// Field order and sizes must match the native ANSI DEVMODE; moving or resizing a field shifts
    /// dmPelsWidth and dmDisplayFrequency.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        public int dmFields;
        public int dmPositionX;
        public int dmPositionY;
        public int dmDisplayOrientation;
        public int dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel;
        public int dmPelsWidth;
        public int dmPelsHeight;
        public int dmDisplayFlags;
        public int dmDisplayFrequency;
        public int dmICMMethod;
        public int dmICMIntent;
        public int dmMediaType;
        public int dmDitherType;
        public int dmReserved1;
        public int dmReserved2;
        public int dmPanningWidth;
        public int dmPanningHeight;
    }

    #endregion
}
