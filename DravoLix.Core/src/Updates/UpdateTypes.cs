using System;
using System.Threading;
using System.Threading.Tasks;
using DravoLix.Core.Broker;
using DravoLix.Core.Platform;
using DravoLix.Core.Platform.Impl;

namespace DravoLix.Core.Updates;

/// <summary>
/// What the broker remembers about an update before restarting into it - written BEFORE the
/// installer is launched.
/// </summary>
public sealed record UpdateRelaunchRequest(string TargetVersion, int SessionId, bool Visible, DateTimeOffset CreatedUtc);

/// <summary>
/// TryTake must hand a given request to at most one caller, so two app instances cannot both
/// relaunch.
/// </summary>
public interface IUpdateRelaunchStore
{
    void Write(UpdateRelaunchRequest request);

    /// <summary>The request if there is one (removed on the spot — a second app instance must not relaunch both).</summary>
    UpdateRelaunchRequest? TryTake();
}

/// <summary>Stage outcomes - failures are codes, never prose.</summary>
public sealed record UpdateStageOutcome(bool IsBusy, string? Version, string? Failure)
{
    /// <summary>
    /// One shared instance. IsStaged is false for it because IsBusy is set.
    /// </summary>
    public static UpdateStageOutcome Busy { get; } = new(IsBusy: true, Version: null, Failure: null);

    public static UpdateStageOutcome Staged(string version) => new(false, version, null);

    public static UpdateStageOutcome Failed(string failure) => new(false, null, failure);

    /// <summary>
    /// Staged needs all three: not busy, no failure code and a version. Failed always has a null
    /// version.
    /// </summary>
    public bool IsStaged => !IsBusy && Failure is null && Version is not null;
}

/// <summary>Install outcomes - once Started the function returns BEFORE the installer transaction completes.</summary>
public sealed record UpdateInstallOutcome(string? Version, string? Failure)
{
    public static UpdateInstallOutcome Started(string version) => new(version, null);

    public static UpdateInstallOutcome Failed(string failure) => new(null, failure);

    /// <summary>
    /// True once the installer has been launched. It says nothing about whether the install
    /// succeeded.
    /// </summary>
    public bool IsStarted => Failure is null && Version is not null;
}

/// <summary>The broker surface for staging and installing updates.</summary>
public interface IBrokerUpdateOps
{
    Task<UpdateStageOutcome> StageAsync(CancellationToken ct);

    /// <summary>
    /// Unlike IUpdateInstaller, install needs a BrokerCaller, while staging does not. The caller's
    /// session id goes into the relaunch request; its process id goes to the installer launcher.
    /// </summary>
    Task<UpdateInstallOutcome> InstallAsync(BrokerCaller caller, bool relaunchVisible, CancellationToken ct);

    /// <summary>Drop staging leftovers (.partial files, packages no newer than the installed build).</summary>
    void CleanUpInstalled();
}
