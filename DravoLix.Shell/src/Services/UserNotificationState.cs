using System.Runtime.InteropServices;

namespace DravoLix.Shell.Services;

/// <summary>
/// Whether the user may be interrupted by a card now, as the shell reports it
/// (SHQueryUserNotificationState): a full-screen game, a presentation, quiet hours or a
/// locked screen all count as busy.
/// </summary>
public static class UserNotificationState
{
    // QUERY_USER_NOTIFICATION_STATE: the one state in which notifications are welcome.
    private const int AcceptsNotifications = 5;

    /// <summary>True unless the shell says the user accepts notifications; throws when the shell can't tell.</summary>
    public static bool IsUserBusy()
    {
        Marshal.ThrowExceptionForHR(SHQueryUserNotificationState(out int state));
        return state != AcceptsNotifications;
    }

    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out int state);
}
