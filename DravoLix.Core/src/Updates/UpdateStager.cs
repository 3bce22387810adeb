/*
 * Downloads, verifies, stages and launches the installation of an update package for the broker.
 * StageAsync checks the manifest again, downloads into a ".partial" file and moves it into staging
 * only after the SHA-256 hash and the package signature both pass, then records it in _staged.
 * InstallAsync reads that record, verifies the file on disk again, writes the relaunch request and
 * hands the package to the installer launcher. Both methods share _staged under a single-permit
 * semaphore, so InstallAsync only works after a successful StageAsync in the same instance.
 * CleanUpInstalled deletes staging leftovers by file name alone.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using DravoLix.Core.Broker;
using DravoLix.Core.Platform;
using DravoLix.Core.Platform.Impl;

namespace DravoLix.Core.Updates;

/// <summary>
/// Stage + install. The downloaded file is hashed and signature-verified before it is moved into
/// staging, and the staged package is verified again before it is installed.
///
/// Install does not wait for the installer transaction: it re-verifies, hands the package to the
/// installer launcher and returns immediately.
/// </summary>
public sealed class UpdateStager : IBrokerUpdateOps
{
    /// <summary>
    /// 250 MiB, which is 262,144,000 bytes, passed to the downloader as its size limit.
    /// </summary>
    public const long MaxPackageBytes = 250L * 1024 * 1024;

    private sealed record StagedPackage(string Version, string Path, string Sha256);

    private readonly IUpdateService _update;
    private readonly IUpdateDownloader _downloader;
    private readonly IPackageSignatureVerifier _verifier;
    private readonly IInstallerLauncher _launcher;
    private readonly IUpdateRelaunchStore _relaunch;
    private readonly Action _relaunchNow;
    private readonly string _stagingDirectory;
    private readonly string _currentVersion;
    private readonly ILog _log;
    private readonly TimeProvider _time;
    /// <summary>
    /// One permit shared by StageAsync and InstallAsync, so they never run at the same time and
    /// _staged is only read or changed while it is held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set only after the hash and signature checks pass; null means there is nothing installable.
    /// </summary>
    private StagedPackage? _staged;

    public UpdateStager(
        IUpdateService update,
        IUpdateDownloader downloader,
        IPackageSignatureVerifier verifier,
        IInstallerLauncher launcher,
        IUpdateRelaunchStore relaunch,
        Action relaunchNow,
        string stagingDirectory,
        string currentVersion,
        ILog log,
        TimeProvider? time = null)
    {
        _update = update ?? throw new ArgumentNullException(nameof(update));
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
        _relaunch = relaunch ?? throw new ArgumentNullException(nameof(relaunch));
        _relaunchNow = relaunchNow ?? throw new ArgumentNullException(nameof(relaunchNow));
        _stagingDirectory = stagingDirectory ?? throw new ArgumentNullException(nameof(stagingDirectory));
        _currentVersion = currentVersion ?? throw new ArgumentNullException(nameof(currentVersion));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        // Defaults to the system clock; the time is used only to stamp the relaunch request.
        _time = time ?? TimeProvider.System;
    }

    public async Task<UpdateStageOutcome> StageAsync(CancellationToken ct)
    {
        // A zero timeout makes this a try-acquire: a stage or install that is already running
        // gives Busy instead of queueing.
        if (!await _gate.WaitAsync(0, ct).ConfigureAwait(false))
        {
            return UpdateStageOutcome.Busy;
        }

        try
        {
            // The broker does its own manifest check rather than trusting the caller's
            // remembered result.
            var manifest = await _update.CheckAsync(ct).ConfigureAwait(false);
            if (!UpdateManifestRules.TryValidate(manifest, _currentVersion, out var problem))
            {
                return Fail(problem);
            }

            // TryValidate has already confirmed 64 hex characters; lowering it matches the
            // lowercase output of Sha256Of.
            var expectedHash = manifest.Sha256!.ToLowerInvariant();
            Directory.CreateDirectory(_stagingDirectory);
            // This name format is what TryParseStagedVersion reads back, e.g. version 1.5.0 gives
            // "DravoLix-1.5.0.msi".
            var target = Path.Combine(_stagingDirectory, $"DravoLix-{manifest.LatestVersion}.msi");

            // Already staged and verified: keep it, no second download needed.
            if (File.Exists(target) && Sha256Of(target) == expectedHash && _verifier.Verify(target) is null)
            {
                _staged = new StagedPackage(manifest.LatestVersion!, target, expectedHash);
                return UpdateStageOutcome.Staged(manifest.LatestVersion!);
            }

            // Anything else staged is of another version or unverifiable - never install it.
            RemoveEverythingStaged();

            // The download goes to a separate file, so the target name only ever holds a package
            // that has passed both checks.
            var partial = target + ".partial";
            var downloadProblem = await _downloader.DownloadAsync(manifest.DownloadUrl!, partial, MaxPackageBytes, ct).ConfigureAwait(false);
            if (downloadProblem is not null)
            {
                TryDelete(partial);
                return Fail(downloadProblem);
            }

            // Each failed check deletes the partial file, so nothing unverified is left behind for
            // the next run.
            if (Sha256Of(partial) != expectedHash)
            {
                TryDelete(partial);
                return Fail("hash_mismatch");
            }

            var sigProblem = _verifier.Verify(partial);
            if (sigProblem is not null)
            {
                TryDelete(partial);
                return Fail(sigProblem);
            }

            // The move happens only after both checks, which keeps the staged package and _staged
            // consistent.
            File.Move(partial, target, overwrite: true);
            _staged = new StagedPackage(manifest.LatestVersion!, target, expectedHash);
            TryLog($"[update] staged {manifest.LatestVersion}");
            return UpdateStageOutcome.Staged(manifest.LatestVersion!);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            TryLog("[update] stage failed: " + ex.Message);
            // Any other error, such as an I/O failure, is reported as the single code
            // download_failed.
            return Fail("download_failed");
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<UpdateInstallOutcome> InstallAsync(BrokerCaller caller, bool relaunchVisible, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(caller);
        // Unlike StageAsync, this call waits for the gate, so an install requested during staging
        // runs once staging ends.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Copied into a local once, so every check below works on the same record.
            var staged = _staged;
            if (staged is null || !File.Exists(staged.Path))
            {
                return UpdateInstallOutcome.Failed("not_staged");
            }

            // The staged version is compared with the running build again before anything is
            // installed.
            if (!SemVerComparer.IsNewer(staged.Version, _currentVersion))
            {
                return UpdateInstallOutcome.Failed("not_newer");
            }

            // The caller chose to install, but the file on disk is still re-verified: it could
            // have been swapped since staging.
            if (Sha256Of(staged.Path) != staged.Sha256)
            {
                // A tampered package is removed and _staged is cleared, so the next install gives
                // not_staged until StageAsync runs again.
                RemoveEverythingStaged();
                return UpdateInstallOutcome.Failed("hash_mismatch");
            }

            var sigProblem = _verifier.Verify(staged.Path);
            if (sigProblem is not null)
            {
                RemoveEverythingStaged();
                return UpdateInstallOutcome.Failed(sigProblem);
            }

            // The request goes in BEFORE the installer, so the replacement process knows what
            // to relaunch.
            _relaunch.Write(new UpdateRelaunchRequest(staged.Version, caller.SessionId, relaunchVisible, _time.GetUtcNow()));

            // The installer log sits next to the package, with one file per version.
            var log = Path.Combine(_stagingDirectory, $"install-{staged.Version}.log");
            // The callback is run by the launcher with the installer's exit code; it calls
            // _relaunchNow so the app is restarted.
            var launched = _launcher.Launch(staged.Path, log, caller.ProcessId, exitCode =>
            {
                // The installer exited while the old service was still running: relaunch so the
                // user is never stranded.
                TryLog($"[update] installer exited with {exitCode} while the old service was still running");
                _relaunchNow();
            });

            if (!launched)
            {
                // Withdraws the request written above, so a later start does not relaunch for an
                // install that never began.
                _relaunch.TryTake();
                return UpdateInstallOutcome.Failed("launch_failed");
            }

            TryLog($"[update] installing {staged.Version} (relaunch {(relaunchVisible ? "window" : "tray")})");
            return UpdateInstallOutcome.Started(staged.Version);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Example with current build 1.4.2: "DravoLix-1.4.2.msi" and any ".partial" file are deleted,
    /// "DravoLix-1.5.0.msi" is kept, and "install-1.4.2.log" is kept because its name does not
    /// parse.
    /// </summary>
    public void CleanUpInstalled()
    {
        try
        {
            if (!Directory.Exists(_stagingDirectory))
            {
                return;
            }

            foreach (var file in Directory.EnumerateFiles(_stagingDirectory))
            {
                var name = Path.GetFileName(file);
                var isPartial = name.EndsWith(".partial", StringComparison.OrdinalIgnoreCase);
                var stagedVersion = TryParseStagedVersion(name);
                // A file whose name does not parse is never treated as obsolete.
                var obsolete = stagedVersion is not null && !SemVerComparer.IsNewer(stagedVersion, _currentVersion);
                if (isPartial || obsolete)
                {
                    TryDelete(file);
                }
            }
        }
        catch (Exception ex)
        {
            TryLog("[update] cleanup failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Example: "DravoLix-1.4.2.msi" gives "1.4.2"; "DravoLix-.msi" gives null.
    /// </summary>
    private static string? TryParseStagedVersion(string fileName)
    {
        const string prefix = "DravoLix-";
        // The prefix check ignores case, so "dravolix-1.2.msi" also parses.
        if (!fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var rest = fileName[prefix.Length..];
        // The first ".msi" ends the version, so "DravoLix-1.5.0.msi.partial" gives "1.5.0"; end >
        // 0 rejects an empty version.
        var end = rest.IndexOf(".msi", StringComparison.OrdinalIgnoreCase);
        var version = end > 0 ? rest[..end] : null;
        return UpdateManifestRules.IsVersionString(version) ? version : null;
    }

    /// <summary>
    /// Logs the failure code and wraps it for StageAsync.
    /// </summary>
    private UpdateStageOutcome Fail(string failure)
    {
        TryLog("[update] stage refused: " + failure);
        return UpdateStageOutcome.Failed(failure);
    }

    private void RemoveEverythingStaged()
    {
        // Cleared first, so the in-memory record never points at a deleted file, even if the
        // directory scan below throws.
        _staged = null;
        try
        {
            if (!Directory.Exists(_stagingDirectory))
            {
                return;
            }

            // The pattern also matches ".partial" files, so half-finished downloads are removed as
            // well.
            foreach (var file in Directory.EnumerateFiles(_stagingDirectory, "*.msi*"))
            {
                TryDelete(file);
            }
        }
        catch (Exception ex)
        {
            TryLog("[update] could not clear staging: " + ex.Message);
        }
    }

    private static string Sha256Of(string path)
    {
        using var file = File.OpenRead(path);
        // Gives 64 lowercase hex characters, the same form as expectedHash and
        // StagedPackage.Sha256.
        return Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();
    }

    private void TryDelete(string path)
    {
        try
        {
            // Failures are logged and not thrown, so a locked file does not stop the loop or the
            // outcome.
            File.Delete(path);
        }
        catch (Exception ex)
        {
            TryLog("[update] could not delete " + Path.GetFileName(path) + ": " + ex.Message);
        }
    }

    private void TryLog(string message)
    {
        try
        {
            _log.Line(message);
        }
        catch
        {
            // Logging must never take an update attempt down with it.
        }
    }
}
