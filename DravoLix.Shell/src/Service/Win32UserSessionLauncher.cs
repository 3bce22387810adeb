/*
 * Launches an executable inside a given Windows session from the service. It takes the session
 * user's token with WTSQueryUserToken, duplicates it as a primary token, and builds that user's
 * environment block. It then calls CreateProcessAsUserW on the interactive desktop, with the
 * executable's folder as the working directory. A false return from any step, or any exception,
 * makes Launch return false. The finally block releases the environment block and both tokens in
 * reverse order of acquisition, and Launch does not wait for the new process.
 */
using System.Runtime.InteropServices;
using DravoLix.Core.Updates;

namespace DravoLix.Shell.Service;

/// <summary>
/// Starts the program in a user's session from the service, under that user's own token and
/// environment, on the interactive desktop.
/// </summary>
internal sealed class Win32UserSessionLauncher : IUserSessionLauncher
{
    /// <summary>
    /// MAXIMUM_ALLOWED: the duplicate gets every access right the caller is allowed on the source
    /// token.
    /// </summary>
    private const uint MaximumAllowed = 0x02000000;
    private const int SecurityImpersonation = 2;
    /// <summary>
    /// TOKEN_TYPE value for a primary token, which CreateProcessAsUser needs; the token
    /// WTSQueryUserToken returns is duplicated into one.
    /// </summary>
    private const int TokenPrimary = 1;
    /// <summary>
    /// CREATE_UNICODE_ENVIRONMENT, needed because CreateEnvironmentBlock builds a Unicode block.
    /// </summary>
    private const uint CreateUnicodeEnvironment = 0x00000400;

    public bool Launch(int sessionId, string exePath, string arguments)
    {
        // All three start at Zero, so the finally block releases only what was actually obtained.
        IntPtr userToken = IntPtr.Zero, primaryToken = IntPtr.Zero, environment = IntPtr.Zero;
        try
        {
            // Fails when no user is signed in to the session, or when the caller lacks the
            // privilege to read user tokens.
            if (!WTSQueryUserToken((uint)sessionId, out userToken))
                return false;
            if (!DuplicateTokenEx(userToken, MaximumAllowed, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primaryToken))
                return false;
            // A Zero environment makes the child inherit the calling process's environment instead
            // of the user's.
            if (!CreateEnvironmentBlock(out environment, primaryToken, false))
                environment = IntPtr.Zero;

            // cb must hold the struct size; winsta0\default is the interactive desktop the
            // signed-in user sees.
            var startup = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>(), lpDesktop = @"winsta0\default" };
            // CreateProcessAsUserW may write into the command line, so it gets its own buffer.
            var commandLine = new System.Text.StringBuilder($"\"{exePath}\" {arguments}");
            // The command line repeats the quoted exe path as its first token: "C:\App\x.exe" with
            // "--run" gives "\"C:\App\x.exe\" --run".
            if (!CreateProcessAsUser(primaryToken, exePath, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                    CreateUnicodeEnvironment, environment, Path.GetDirectoryName(exePath), ref startup, out var process))
                return false;
            // Both returned handles are closed at once; this ends only the handles, not the
            // launched process.
            CloseHandle(process.hThread);
            CloseHandle(process.hProcess);
            return true;
        }
        catch
        {
            // Interop or path failures end up here and are reported as false.
            return false;
        }
        finally
        {
            if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
            if (primaryToken != IntPtr.Zero) CloseHandle(primaryToken);
            if (userToken != IntPtr.Zero) CloseHandle(userToken);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        /// <summary>
        /// All left at zero, so dwFlags is 0 and the position, size, show-window and
        /// standard-handle fields are ignored.
        /// </summary>
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes,
        int impersonationLevel, int tokenType, out IntPtr newToken);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateProcessAsUserW")]
    private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, System.Text.StringBuilder commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment,
        string? currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
