using System;
using System.Collections.Generic;
using System.Linq;
using DravoLix.Core.Platform;

namespace DravoLix.Core.Updates;

/// <summary>
/// Takes the relaunch request, refuses a stale one, and launches the tray (--background) or the
/// window into the session that requested the install.
/// </summary>
public static class UpdateRelauncher
{
    public const string AfterUpdateArgumentPrefix = "--after-update=";

    /// <summary>A request older than this is stale, not a relaunch.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(20);

    public static bool TryRelaunch(
        IUpdateRelaunchStore store,
        IUserSessionLauncher launcher,
        string exePath,
        TimeProvider time,
        ILog log)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(launcher);
        ArgumentNullException.ThrowIfNull(time);

        // TryTake has already removed the request, so one dropped below is gone for good.
        var request = store.TryTake();
        if (request is null)
        {
            return false;
        }

        // Example: created 10:00 and now 10:21 gives an age of 21 min, over MaxAge, so it is
        // dropped. A timestamp up to 5 minutes in the future is still accepted.
        var age = time.GetUtcNow() - request.CreatedUtc;
        // The file's contents are rechecked, so only digits and dots reach the command line and
        // only a positive session id reaches the launcher.
        if (age > MaxAge || age < TimeSpan.FromMinutes(-5) || !UpdateManifestRules.IsVersionString(request.TargetVersion) || request.SessionId <= 0)
        {
            TryLog(log, $"[update] relaunch request dropped (age {age.TotalMinutes:0} min)");
            return false;
        }

        var ok = launcher.Launch(request.SessionId, exePath, BuildArguments(request));
        TryLog(log, ok ? "[update] relaunched the app for " + request.TargetVersion : "[update] relaunch failed - the user can start the app themselves");
        return ok;
    }

    /// <summary>--background for a tray relaunch + the after-update argument.</summary>
    public static string BuildArguments(UpdateRelaunchRequest request)
        => request.Visible ? AfterUpdateArgumentPrefix + request.TargetVersion : "--background " + AfterUpdateArgumentPrefix + request.TargetVersion;

    /// <summary>
    /// Only the first matching argument counts. An empty or malformed value such as
    /// "--after-update=" gives null.
    /// </summary>
    public static string? FindAfterUpdateTarget(IEnumerable<string> args)
    {
        var value = args.FirstOrDefault(a => a.StartsWith(AfterUpdateArgumentPrefix, StringComparison.Ordinal));
        var version = value?[AfterUpdateArgumentPrefix.Length..];
        return UpdateManifestRules.IsVersionString(version) ? version : null;
    }

    private static void TryLog(ILog log, string message)
    {
        try
        {
            log.Line(message);
        }
        catch
        {
            // Logging must never take the relaunch down.
        }
    }
}
