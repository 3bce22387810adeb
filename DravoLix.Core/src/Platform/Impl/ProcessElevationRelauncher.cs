/*
 * Restarts the running executable with administrator rights and reports the outcome as a
 * RelaunchResult instead of throwing. It checks elevation itself, then resolves its own path, then
 * asks the launcher to start that path with the marker argument. A declined prompt, a missing
 * path, an already elevated process and any other launch failure each map to their own outcome.
 */
using System.ComponentModel;
using System.Security.Principal;
using DravoLix.Core.TweakEngine;

namespace DravoLix.Core.Platform.Impl;

/// <summary>
/// Shell-Execute based relauncher: starts this application again with
/// administrator rights.
/// </summary>
public sealed class ProcessElevationRelauncher : IElevationRelauncher
{
    /// <summary>Marks the elevated instance so it skips another relaunch.</summary>
    public const string ElevatedRestartArgument = "--elevated-restart";

    /// <summary>
    /// The Win32 cancelled code the shell raises when the user declines the elevation prompt.
    /// </summary>
    private const int ErrorCancelled = 1223;

    private readonly IProcessLauncher _launcher;
    private readonly IElevationService _elevation;
    private readonly ILog? _log;
    private readonly Func<string?> _executablePath;

    /// <summary>
    /// Every dependency has a production default, so tests can inject fakes and callers can pass
    /// nothing.
    /// </summary>
    public ProcessElevationRelauncher(
        IProcessLauncher? launcher = null,
        IElevationService? elevation = null,
        ILog? log = null,
        Func<string?>? executablePath = null)
    {
        _launcher = launcher ?? ShellExecuteProcessLauncher.Instance;
        _elevation = elevation ?? WindowsElevationService.Instance;
        _log = log;
        // Environment.ProcessPath may be null, which is handled as a Failed outcome further down.
        _executablePath = executablePath ?? (() => Environment.ProcessPath);
    }

    public bool IsElevated => _elevation.IsElevated;

    public RelaunchResult RelaunchElevated()
    {
        // Never trust a caller for this decision: a genuinely elevated
        // process restarting would relaunch itself forever.
        if (_elevation.IsElevated)
            return new RelaunchResult(RelaunchOutcome.AlreadyElevated,
                "DravoLix is already running as administrator.");

        var executable = _executablePath();
        if (string.IsNullOrWhiteSpace(executable))
            return new RelaunchResult(RelaunchOutcome.Failed,
                "Could not determine this application's own path, so it cannot be restarted.");

        try
        {
            // The marker argument lets the new instance skip relaunching itself again.
            _launcher.StartElevated(executable, ElevatedRestartArgument);
            _log?.Line("[elevation] elevated instance started; this instance should now exit");
            // Started only means the launch call returned without throwing; the caller decides
            // when this instance exits.
            return new RelaunchResult(RelaunchOutcome.Started,
                "Restarting DravoLix as administrator.");
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            _log?.Line("[elevation] user declined the UAC prompt");
            // This filtered catch comes before the general one, so a declined prompt is reported
            // as Declined rather than Failed.
            return new RelaunchResult(RelaunchOutcome.Declined,
                "Restart cancelled. DravoLix keeps working without administrator rights - "
                + "you can still browse the catalog, read every system fact and use the monitor; "
                + "only changes that write outside your own user account need it.");
        }
        catch (Exception ex)
        {
            _log?.Line("[elevation] relaunch failed: " + ex.Message);
            return new RelaunchResult(RelaunchOutcome.Failed,
                "Windows would not restart DravoLix as administrator: " + ex.Message);
        }
    }
}
