using System.Diagnostics;
using DravoLix.Core.Platform;
using DravoLix.Core.Updates;

namespace DravoLix.Shell.Service;

/// <summary>
/// Runs the staged package with Windows Installer, silently, with a verbose log. The install starts
/// once the program that asked for it has exited (or after <see cref="AppExitWait"/>), so its files
/// are free; the callback gets the installer's exit code, or -1 when it could not run.
/// </summary>
internal sealed class MsiInstallerLauncher : IInstallerLauncher
{
    public static readonly TimeSpan AppExitWait = TimeSpan.FromMinutes(1);

    private readonly ILog _log;

    public MsiInstallerLauncher(ILog log)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public bool Launch(string packagePath, string logPath, int waitForProcessId, Action<int> onInstallerExited)
    {
        var msiexec = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
        if (!File.Exists(msiexec))
            return false;
        var info = new ProcessStartInfo(msiexec) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in new[] { "/i", packagePath, "/qn", "/norestart", "/l*v", logPath })
            info.ArgumentList.Add(argument);
        var program = TryGetProcess(waitForProcessId);

        _ = Task.Run(async () =>
        {
            int exitCode;
            try
            {
                if (program is not null)
                {
                    using (program)
                    using (var wait = new CancellationTokenSource(AppExitWait))
                    {
                        try { await program.WaitForExitAsync(wait.Token).ConfigureAwait(false); }
                        catch (OperationCanceledException) { }
                    }
                }
                using var installer = Process.Start(info) ?? throw new InvalidOperationException("msiexec did not start");
                await installer.WaitForExitAsync().ConfigureAwait(false);
                exitCode = installer.ExitCode;
            }
            catch (Exception ex)
            {
                TryLog("[update] installer could not run: " + ex.Message);
                exitCode = -1;
            }
            onInstallerExited(exitCode);
        });
        return true;
    }

    private static Process? TryGetProcess(int processId)
    {
        try { return Process.GetProcessById(processId); }
        catch { return null; }
    }

    private void TryLog(string message)
    {
        try { _log.Line(message); } catch { }
    }
}
