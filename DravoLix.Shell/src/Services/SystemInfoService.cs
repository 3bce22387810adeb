using DravoLix.Core.Stretch.Support;
using DravoLix.Modules.Tune.Tweaks.DetectOnly.Support;
using DravoLix.Modules.Tune.Tweaks.StorageMemory.Support;
using Microsoft.Win32;

namespace DravoLix.Shell.Services;

/// <summary>
/// Reads the machine's facts through the probes the Tune module and the display layer already
/// use (WMI video controllers and physical disks, the memory status, the current display mode)
/// plus the Windows version and processor keys of the registry.
/// </summary>
public sealed class SystemInfoService : ISystemInfoService
{
    private const string Unknown = "unknown";

    public string GetOs()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var build = Environment.OSVersion.Version.Build;
            // Windows 11 kept the major version 10; its builds start at 22000.
            var name = build >= 22000 ? "Windows 11" : "Windows 10";
            return key?.GetValue("DisplayVersion") is string release && release.Length > 0
                ? $"{name} {release} (build {build})"
                : $"{name} (build {build})";
        }
        catch
        {
            return Unknown;
        }
    }

    public string GetCpuVendor()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            return (key?.GetValue("VendorIdentifier") as string)?.Trim() switch
            {
                "GenuineIntel" => "intel",
                "AuthenticAMD" => "amd",
                { Length: > 0 } other => other,
                _ => Unknown,
            };
        }
        catch
        {
            return Unknown;
        }
    }

    public (string Vendor, string Model) GetGpu()
    {
        var reading = WmiGpuDriverProbe.Instance.TryRead();
        if (reading.Adapters.Count == 0) return (Unknown, Unknown);
        var adapter = reading.Adapters.FirstOrDefault(a => a.Vendor is GpuVendor.Nvidia or GpuVendor.Amd, reading.Adapters[0]);
        return (adapter.Vendor.ToString().ToLowerInvariant(), adapter.AdapterName ?? Unknown);
    }

    public int GetRamGb()
    {
        // The usable total sits a little under the installed size (firmware reserves some), so
        // it is rounded: 15.9 GB reads 16.
        var total = Win32MemoryStatusProvider.Instance.TryRead()?.TotalBytes ?? 0;
        return (int)Math.Round(total / (1024.0 * 1024.0 * 1024.0));
    }

    public int GetDisplayHz()
    {
        // 0 and 1 are the driver's "hardware default" markers, not rates.
        var hz = Win32DisplayApi.Instance.CaptureCurrentMode(null).Frequency;
        return hz > 1 ? hz : 0;
    }

    public string GetSystemDriveType()
    {
        var system = WmiStorageDeviceProbe.Instance.TryRead().Disks.FirstOrDefault(d => d.IsSystemDisk == true);
        return system?.Media switch
        {
            StorageMediaKind.Hdd => "HDD",
            StorageMediaKind.Ssd or StorageMediaKind.StorageClassMemory when system.Bus == StorageBusKind.Nvme => "NVMe",
            StorageMediaKind.Ssd or StorageMediaKind.StorageClassMemory => "SSD",
            _ => Unknown,
        };
    }
}
