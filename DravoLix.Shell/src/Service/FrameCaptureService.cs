/*
 * Runs one PresentMon frame capture for a broker caller and turns its CSV into a
 * FrameCaptureSummary. CaptureAsync admits one capture at a time through a semaphore.
 * RunCaptureAsync checks the target process and the tool, then launches PresentMon with a
 * GUID-based output file and session name. It waits for the timed run plus a grace period and
 * parses the file. Failures come back as Unavailable summaries with a reason code, and caller
 * cancellation is rethrown.
 */
using System.Diagnostics;
using System.Globalization;
using DravoLix.Core.Broker;
using DravoLix.Core.Measurement;
using DravoLix.Core.Platform;

namespace DravoLix.Shell.Service;

/// <summary>
/// Service-owned frame capture: resolves the bundled PresentMon, runs it with a
/// SERVICE-WRITTEN output path and session, parses the produced CSV and deletes it. The caller
/// contributes only the executable name and seconds; the output path is never client-influenced.
/// Single-flight: a concurrent request is refused with Busy (never queued).
/// </summary>
public sealed class FrameCaptureService : IBrokerFrameCaptureOps
{
    /// <summary>
    /// Extra time beyond the requested seconds for PresentMon to start and exit; a 10-second
    /// capture gets a 30-second deadline.
    /// </summary>
    private static readonly TimeSpan ExitGrace = TimeSpan.FromSeconds(20);

    private readonly IAppPaths _paths;
    private readonly ILog _log;
    /// <summary>
    /// A single permit, held for the whole capture, so a second caller is refused instead of
    /// queued.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FrameCaptureService(IAppPaths paths, ILog log)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public async Task<FrameCaptureAttempt> CaptureAsync(string processName, int seconds, CancellationToken ct)
    {
        // A zero timeout returns false at once while another capture holds the permit; a cancelled
        // ct throws before the try, so nothing is released that was never taken.
        if (!await _gate.WaitAsync(0, ct).ConfigureAwait(false))
            return FrameCaptureAttempt.Busy;
        try
        {
            return FrameCaptureAttempt.Done(await RunCaptureAsync(processName, seconds, ct).ConfigureAwait(false));
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<FrameCaptureSummary> RunCaptureAsync(string processName, int seconds, CancellationToken ct)
    {
        // GetProcessesByName expects the name without ".exe", while PresentMon below receives the
        // name as given.
        if (System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processName)).Length == 0)
            return FrameCaptureSummary.Unavailable("process_not_running");

        string presentMonPath = Path.Combine(_paths.InstallDirectory, "tools", "PresentMon.exe");
        if (!File.Exists(presentMonPath))
            return FrameCaptureSummary.Unavailable("presentmon_not_bundled");

        string directory = Path.Combine(_paths.MachineDataDirectory, "captures");
        // One GUID names both the CSV and the trace session, so separate runs never share a file
        // or session name.
        string token = Guid.NewGuid().ToString("N");
        string csvPath = Path.Combine(directory, token + ".csv");
        string sessionName = "DravoLix_" + token;
        try
        {
            Directory.CreateDirectory(directory);
            var info = new ProcessStartInfo(presentMonPath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            info.ArgumentList.Add("--process_name");
            info.ArgumentList.Add(processName);
            info.ArgumentList.Add("--output_file");
            info.ArgumentList.Add(csvPath);
            info.ArgumentList.Add("--timed");
            info.ArgumentList.Add(seconds.ToString(CultureInfo.InvariantCulture));
            info.ArgumentList.Add("--terminate_after_timed");
            info.ArgumentList.Add("--no_console_stats");
            info.ArgumentList.Add("--no_track_input");
            info.ArgumentList.Add("--stop_existing_session");
            info.ArgumentList.Add("--session_name");
            info.ArgumentList.Add(sessionName);

            using var process = System.Diagnostics.Process.Start(info);
            if (process is null)
                return FrameCaptureSummary.Unavailable("presentmon_launch_failed");

            using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The deadline is the capture length plus ExitGrace, linked to ct so either the
            // deadline or a caller cancel ends the wait.
            waitCts.CancelAfter(TimeSpan.FromSeconds(seconds) + ExitGrace);
            try
            {
                await process.WaitForExitAsync(waitCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                TryKill(process);
                // After the kill, a separate PresentMon run stops the trace session by its name.
                await TryTerminateSessionAsync(presentMonPath, sessionName).ConfigureAwait(false);
                // Only caller cancellation propagates; the internal deadline becomes a
                // capture_timed_out summary.
                if (ct.IsCancellationRequested)
                    throw;
                return FrameCaptureSummary.Unavailable("capture_timed_out");
            }

            if (!File.Exists(csvPath))
                return FrameCaptureSummary.Unavailable("presentmon_produced_no_output");

            string csv = await File.ReadAllTextAsync(csvPath, ct).ConfigureAwait(false);
            return PresentMonCsvParser.Parse(csv);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Any other exception, including a cancellation while ct is untouched, falls to the
            // general catch and becomes internal_error.
            throw;
        }
        catch (Exception ex)
        {
            TryLog("[frame-capture] capture failed: " + ex.Message);
            return FrameCaptureSummary.Unavailable("internal_error");
        }
        finally
        {
            // Runs after every return or exception once csvPath is built, so the capture file is
            // removed unless deletion itself fails.
            TryDeleteFile(csvPath);
        }
    }

    private static void TryKill(System.Diagnostics.Process process)
    {
        try
        {
            // Skips a process that already exited; errors are swallowed so cleanup cannot replace
            // the timeout result.
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch
        {
        }
    }

    private async Task TryTerminateSessionAsync(string presentMonPath, string sessionName)
    {
        try
        {
            var info = new ProcessStartInfo(presentMonPath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            info.ArgumentList.Add("--terminate_existing_session");
            info.ArgumentList.Add("--session_name");
            info.ArgumentList.Add(sessionName);
            using var cleanup = System.Diagnostics.Process.Start(info);
            if (cleanup is not null)
            {
                // The cleanup wait is capped at 5 seconds and ignores ct, so it still runs after
                // the caller cancels.
                using var cleanupCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await cleanup.WaitForExitAsync(cleanupCts.Token).ConfigureAwait(false);
            }
        }
        catch
        {
        }
    }

    private void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            TryLog("[frame-capture] failed to delete capture file: " + ex.Message);
        }
    }

    private void TryLog(string message)
    {
        try
        {
            // Log failures are swallowed so they never change a capture's result.
            _log.Line(message);
        }
        catch
        {
        }
    }
}
