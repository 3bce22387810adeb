using System.Diagnostics;

namespace DravoLix.Modules.Tune.Tweaks.Latency.Support;

/// <summary>
/// Production <see cref="IPlatformClockFacade"/>: reads the <c>useplatformclock</c> element of the
/// running Windows boot entry with <c>bcdedit /enum {current}</c>. The element absent means Windows
/// chooses the clock itself. bcdedit needs an elevated token; without one, or on any other
/// failure, the reading is <see cref="PlatformClockSetting.Unknown"/>. Element names are not
/// translated, but the Yes/No values are, so a value in another language also reads as Unknown.
/// </summary>
public sealed class BcdPlatformClockFacade : IPlatformClockFacade
{
    public static readonly BcdPlatformClockFacade Instance = new();

    /// <inheritdoc/>
    public PlatformClockSetting TryRead()
    {
        try
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo("bcdedit.exe", "/enum {current}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            if (!process.Start()) return PlatformClockSetting.Unknown;

            string output = process.StandardOutput.ReadToEnd();
            process.StandardError.ReadToEnd();
            // A stuck bcdedit reads as Unknown rather than blocking detection.
            if (!process.WaitForExit(10000) || process.ExitCode != 0) return PlatformClockSetting.Unknown;

            return Parse(output);
        }
        catch
        {
            return PlatformClockSetting.Unknown;
        }
    }

    /// <summary>Maps bcdedit's listing of one boot entry onto the setting.</summary>
    internal static PlatformClockSetting Parse(string bcdeditOutput)
    {
        foreach (string line in bcdeditOutput.Split('\n'))
        {
            string[] tokens = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 2 && tokens[0].Equals("useplatformclock", StringComparison.OrdinalIgnoreCase))
            {
                return tokens[1].ToLowerInvariant() switch
                {
                    "yes" or "on" or "true" => PlatformClockSetting.ForcedOn,
                    "no" or "off" or "false" => PlatformClockSetting.ForcedOff,
                    _ => PlatformClockSetting.Unknown,
                };
            }
        }

        return PlatformClockSetting.Automatic;
    }
}
