using System;
using System.IO;

namespace DravoLix.Core.Broker;

public static class BrokerClientAuthorization
{
    /// <summary>The client must be the exact installed Lorlatra executable. The expected image is the running
    /// platform executable, not the installed Program Files path: some installers start the application as
    /// "Lorlatra Settings.exe" and rename the executable onto the default path afterwards.</summary>
    public static bool IsAuthorized(string clientImagePath, string expectedImagePath)
    {
        // An empty or whitespace client path never matches, even if the expected path is also
        // empty.
        if (string.IsNullOrWhiteSpace(clientImagePath)) return false;
        try
        {
            // Both paths are normalized before comparing, so relative segments resolve the same
            // way. Case is ignored to match Windows path rules.
            return string.Equals(Path.GetFullPath(clientImagePath), Path.GetFullPath(expectedImagePath), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // A path that cannot be normalized is treated as unauthorized rather than thrown.
            return false;
        }
    }
}
