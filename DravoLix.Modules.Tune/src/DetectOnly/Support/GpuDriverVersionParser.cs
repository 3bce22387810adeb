using System;
using System.Linq;

namespace DravoLix.Modules.Tune.Tweaks.DetectOnly.Support;

/// <summary>
/// Turns the driver version Windows reports into the version number the GPU vendor publishes,
/// where that can be derived from it.
/// </summary>
public static class GpuDriverVersionParser
{
    /// <summary>
    /// NVIDIA: the last five digits of the third and fourth fields, split 3.2, so 31.0.15.5222
    /// gives 552.22. Intel publishes the Windows version itself (31.0.101.5186). AMD's Adrenalin
    /// number cannot be derived from the Windows version, so AMD, Unknown and any malformed
    /// version give null.
    /// </summary>
    public static string? ToVendorVersion(GpuVendor vendor, string? windowsDriverVersion)
    {
        if (string.IsNullOrWhiteSpace(windowsDriverVersion))
        {
            return null;
        }

        string[] parts = windowsDriverVersion.Trim().Split('.');
        if (parts.Length != 4 || !parts.All(p => p.Length > 0 && p.All(char.IsAsciiDigit)))
        {
            return null;
        }

        switch (vendor)
        {
            case GpuVendor.Nvidia:
                // The fourth field is zero-padded to four digits: 31.0.15.0901 is "150901".
                string digits = parts[2] + parts[3].PadLeft(4, '0');
                if (digits.Length < 5)
                {
                    return null;
                }

                string last5 = digits[^5..];
                return $"{last5[..3].TrimStart('0').PadLeft(1, '0')}.{last5[3..]}";
            case GpuVendor.Intel:
                return windowsDriverVersion.Trim();
            default:
                return null;
        }
    }
}
