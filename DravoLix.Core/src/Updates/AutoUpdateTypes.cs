/*
 * Shared types for staging and installing suite updates: a four-state lifecycle, fixed telemetry
 * event names, failure-code strings and a preference key. It also declares the interfaces a
 * staging and install flow is built from: downloading with a byte cap, checking a package
 * signature, launching the installer and starting a program in a given user session.
 */
using DravoLix.Core.Broker;

namespace DravoLix.Core.Updates;

/// <summary>
/// The explicit values 0 to 3 fix each state's number regardless of the order the members are
/// declared in.
/// </summary>
public enum AutoUpdateState
{
    Idle = 0,
    Staging = 1,
    Ready = 2,
    Installing = 3,
}

public static class AutoUpdateTelemetryEvents
{
    public const string Staged = "suite_update_staged";
    public const string StageFailed = "suite_update_stage_failed";
    public const string InstallStarted = "suite_update_install_started";
    public const string InstallFailed = "suite_update_install_failed";
    public const string Completed = "suite_update_completed";
    public const string DidNotApply = "suite_update_did_not_apply";
    public const string AutoInstallToggled = "suite_update_autoinstall_toggled";
}

/// <summary>
/// These are plain strings rather than an enum, and each value is the snake_case form of its member
/// name.
/// </summary>
public static class UpdateFailureCodes
{
    public const string CheckFailed = "check_failed";
    public const string NotNewer = "not_newer";
    public const string BadManifest = "bad_manifest";
    public const string DownloadFailed = "download_failed";
    public const string TooLarge = "too_large";
    public const string HashMismatch = "hash_mismatch";
    public const string SignatureInvalid = "signature_invalid";
    public const string SignerMismatch = "signer_mismatch";
    public const string UnsignedBuild = "unsigned_build";
    public const string NotStaged = "not_staged";
    public const string LaunchFailed = "launch_failed";
    public const string Unavailable = "unavailable";
}

public static class UpdatePreferenceKeys
{
    public const string AutoInstall = "updates.autoInstall";
}

public interface IUpdateInstaller
{
    bool CanInstallSilently { get; }

    Task<UpdateStageOutcome> StageAsync(CancellationToken ct = default);
    Task<UpdateInstallOutcome> InstallAsync(bool relaunchVisible, CancellationToken ct = default);
}

public interface IUpdateDownloader
{
    /// <summary>
    /// Takes a source URL, a destination path and a byte limit, and its task yields a string.
    /// </summary>
    Task<string> DownloadAsync(string url, string destinationPath, long maxBytes, CancellationToken ct);
}

public interface IPackageSignatureVerifier
{
    string Verify(string packagePath);
}

public interface IInstallerLauncher
{
    /// <summary>
    /// Besides the package and log paths, it takes a process id and a callback that receives an int
    /// once the installer exits, and it returns a bool.
    /// </summary>
    bool Launch(string packagePath, string logPath, int waitForProcessId, Action<int> onInstallerExited);
}

public interface IUserSessionLauncher
{
    bool Launch(int sessionId, string exePath, string arguments);
}
