using Microsoft.Win32;

namespace DravoLix.Core.Stretch.Support;

/// <summary>The display-adapter device class key (HKLM) and its per-adapter driver subkeys.</summary>
internal static class DisplayClassRegistry
{
    internal const string DisplayClassGuid = "{4d36e968-e325-11ce-bfc1-08002be10318}";
    internal const string ClassKeyPath = @"SYSTEM\CurrentControlSet\Control\Class\" + DisplayClassGuid;

    /// <summary>Each numbered adapter subkey with its ProviderName and DriverDesc.</summary>
    internal static IEnumerable<(string Sub, string Provider, string DriverDesc)> Adapters()
    {
        using var classKey = Registry.LocalMachine.OpenSubKey(ClassKeyPath);
        if (classKey is null) yield break;
        foreach (var sub in classKey.GetSubKeyNames())
        {
            // Only the numbered driver keys ("0000", "0001", …); "Properties" and others are skipped.
            if (sub.Length != 4 || !sub.All(char.IsDigit)) continue;
            string provider, desc;
            try
            {
                using var key = classKey.OpenSubKey(sub);
                if (key is null) continue;
                provider = key.GetValue("ProviderName") as string ?? string.Empty;
                desc = key.GetValue("DriverDesc") as string ?? string.Empty;
            }
            catch (System.Security.SecurityException)
            {
                continue;
            }
            yield return (sub, provider, desc);
        }
    }
}
