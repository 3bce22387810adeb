using System.Diagnostics;

namespace DravoLix.Shell.Helpers;

/// <summary>Opens a web address in the user's default browser.</summary>
public static class LinkOpener
{
    /// <summary>
    /// Opens <paramref name="url"/> through the shell. An empty address, or a browser that won't
    /// start, does nothing.
    /// </summary>
    public static void Open(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        try
        {
            // UseShellExecute hands the address to the default browser instead of starting it as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // A browser that won't start leaves the app as it was.
        }
    }
}
