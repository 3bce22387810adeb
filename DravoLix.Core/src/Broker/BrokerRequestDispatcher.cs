/*
 * Checks each broker request and routes it by its op string to the tweak engine, the catalog or
 * one of the optional operation interfaces, then copies the result into a BrokerReply.
 * DispatchAsync first rejects a wrong protocol version or a missing id or op, and then hands off
 * to a handler. A handler checks its own inputs and returns "not_allowed" when the interface it
 * needs was not given to the constructor. Failures come back as replies with Ok false and an error
 * code. Only a null request or a cancellation escapes as an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using DravoLix.Core.TweakEngine;

namespace DravoLix.Core.Broker;

public sealed class BrokerRequestDispatcher
{
    /// <summary>
    /// Any request whose V differs from this value is rejected as bad_request, and hello reports it
    /// back to the client.
    /// </summary>
    public const int ProtocolVersion = 1;
    /// <summary>
    /// Upper bound on the number of tweak ids in one applyTweaks request, so a request with 51 ids
    /// is rejected before any lookup.
    /// </summary>
    private const int MaxTweakIds = 50;
    /// <summary>
    /// At most this many history entries are returned, newest first, and older ones are dropped
    /// from the reply.
    /// </summary>
    private const int MaxListedTransactions = 500;
    /// <summary>
    /// The stretch bounds are inclusive: 1920x1080 passes, while 600x1080 fails on width and
    /// 1920x400 fails on height.
    /// </summary>
    private const int MinStretchWidth = 640;
    private const int MaxStretchWidth = 7680;
    private const int MinStretchHeight = 480;
    private const int MaxStretchHeight = 4320;
    /// <summary>
    /// Capture length is inclusive from 10 to 120 seconds, so 9 or 121 is a bad_request.
    /// </summary>
    private const int MinCaptureSeconds = 10;
    private const int MaxCaptureSeconds = 120;

    /// <summary>
    /// Matches 1 to 64 letters, digits, spaces, underscores, dots or hyphens followed by ".exe".
    /// "game.exe" passes, while "C:\\game.exe" fails on the colon and backslash, and so does a name
    /// without the ".exe" suffix.
    /// </summary>
    private static readonly Regex ProcessNamePattern =
        new(@"^[A-Za-z0-9 _.\-]{1,64}\.exe$", RegexOptions.Compiled);

    private readonly ITweakEngine _engine;
    private readonly ITweakCatalog _catalog;
    /// <summary>
    /// Each optional interface may be null; the ops that depend on it then reply "not_allowed"
    /// instead of throwing.
    /// </summary>
    private readonly IBrokerStretchOps? _stretchOps;
    private readonly IBrokerWatchdogOps? _watchdogOps;
    private readonly IBrokerFrameCaptureOps? _frameCaptureOps;
    private readonly Updates.IBrokerUpdateOps? _updateOps;
    private readonly IBrokerTrialIdOps? _trialIdOps;
    /// <summary>
    /// Not null-checked; hello returns it exactly as given.
    /// </summary>
    private readonly string _serviceVersion;

    /// <summary>
    /// The engine and catalog are required and throw ArgumentNullException when null; every other
    /// dependency is optional.
    /// </summary>
    public BrokerRequestDispatcher(
        ITweakEngine engine,
        ITweakCatalog catalog,
        string serviceVersion,
        IBrokerStretchOps? stretchOps = null,
        IBrokerWatchdogOps? watchdogOps = null,
        IBrokerFrameCaptureOps? frameCaptureOps = null,
        Updates.IBrokerUpdateOps? updateOps = null,
        IBrokerTrialIdOps? trialIdOps = null)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _serviceVersion = serviceVersion;
        _stretchOps = stretchOps;
        _watchdogOps = watchdogOps;
        _frameCaptureOps = frameCaptureOps;
        _updateOps = updateOps;
        _trialIdOps = trialIdOps;
    }

    /// <summary>
    /// The caller is used only by installUpdate, so dispatching without it makes that op reply
    /// not_allowed.
    /// </summary>
    public async System.Threading.Tasks.Task<BrokerReply> DispatchAsync(
        BrokerRequest request, CancellationToken ct = default, BrokerCaller? caller = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A null request Id still produces a reply, because Error substitutes an empty string.
        if (request.V != ProtocolVersion || string.IsNullOrEmpty(request.Id) || string.IsNullOrEmpty(request.Op))
            return Error(request.Id, "bad_request");

        try
        {
            // The op is matched exactly and with case, so "Hello" falls through to unknown_op.
            return request.Op switch
            {
                "hello" => Hello(request),
                "applyTweaks" => await ApplyTweaksAsync(request, ct).ConfigureAwait(false),
                "revertTransaction" => await RevertTransactionAsync(request, ct).ConfigureAwait(false),
                "revertAll" => await RevertAllAsync(request, ct).ConfigureAwait(false),
                "listMachineTransactions" => ListMachineTransactions(request),
                "stretchWriteCustomMode" => await StretchWriteCustomModeAsync(request, ct).ConfigureAwait(false),
                "stretchRemoveCustomMode" => await StretchRemoveCustomModeAsync(request, ct).ConfigureAwait(false),
                "setWatchdogPolicy" => await SetWatchdogPolicyAsync(request, ct).ConfigureAwait(false),
                "getWatchdogReport" => await GetWatchdogReportAsync(request, ct).ConfigureAwait(false),
                "runWatchdogNow" => await RunWatchdogNowAsync(request, ct).ConfigureAwait(false),
                "captureFrameTimes" => await CaptureFrameTimesAsync(request, ct).ConfigureAwait(false),
                "registerTrialId" => await RegisterTrialIdAsync(request, ct).ConfigureAwait(false),
                "stageUpdate" => await StageUpdateAsync(request, ct).ConfigureAwait(false),
                "installUpdate" => await InstallUpdateAsync(request, caller, ct).ConfigureAwait(false),
                _ => Error(request.Id, "unknown_op"),
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller sees it rather than an error reply.
            throw;
        }
        catch
        {
            // Any other exception, including one from a dependency, becomes the bare code
            // "internal", and no exception detail goes into the reply.
            return Error(request.Id, "internal");
        }
    }

    private BrokerReply Hello(BrokerRequest request) =>
        new() { Id = request.Id, Ok = true, ServiceVersion = _serviceVersion, Protocol = ProtocolVersion };

    private async System.Threading.Tasks.Task<BrokerReply> ApplyTweaksAsync(BrokerRequest request, CancellationToken ct)
    {
        var ids = request.TweakIds;
        if (ids is null || ids.Length == 0 || ids.Length > MaxTweakIds)
            return Error(request.Id, "bad_request");
        // Duplicates are compared ordinally, so ["a","a"] is rejected while ["a","A"] is allowed.
        if (ids.Distinct(StringComparer.Ordinal).Count() != ids.Length)
            return Error(request.Id, "bad_request");

        var resolved = new List<TweakEngine.IApplicableTweak>(ids.Length);
        // Every id is resolved before anything is applied, so the first unknown or unsuitable id
        // ends the request with nothing changed.
        foreach (var id in ids)
        {
            var tweak = _catalog.Find(id);
            if (tweak is null)
                return Error(request.Id, "unknown_tweak");
            // Only tweaks that can be applied and that report needing elevation may go through the
            // broker; any other tweak is refused.
            if (tweak is not TweakEngine.IApplicableTweak applicable || !tweak.NeedsElevation())
                return Error(request.Id, "not_privileged_tweak");
            resolved.Add(applicable);
        }

        // All tweaks go to the engine in one call as a single transaction. The reply is Ok even
        // when the transaction did not commit, and the failure fields are filled only in that
        // case.
        var transaction = await _engine.ApplyAsync(resolved, ct).ConfigureAwait(false);
        return new BrokerReply
        {
            Id = request.Id,
            Ok = true,
            TransactionId = transaction.Id,
            Committed = transaction.IsCommitted,
            FailureReason = transaction.IsCommitted ? null : transaction.FailureReason.ToString(),
            FailedTweakId = transaction.IsCommitted ? null : transaction.FailedTweakId,
        };
    }

    private async System.Threading.Tasks.Task<BrokerReply> RevertTransactionAsync(BrokerRequest request, CancellationToken ct)
    {
        if (!IsValidTransactionId(request.TransactionId))
            return Error(request.Id, "bad_request");
        // The ! is backed by the check above, which accepts only a 32-character string.
        var result = await _engine.RevertTransactionAsync(request.TransactionId!, ct).ConfigureAwait(false);
        return new BrokerReply
        {
            Id = request.Id,
            Ok = true,
            Success = result.Success,
            FailureReason = result.Success ? null : result.Reason.ToString(),
        };
    }

    private async System.Threading.Tasks.Task<BrokerReply> RevertAllAsync(BrokerRequest request, CancellationToken ct)
    {
        // Takes nothing from the request and returns only the overall Success flag.
        var result = await _engine.RevertAllAsync(ct).ConfigureAwait(false);
        return new BrokerReply { Id = request.Id, Ok = true, Success = result.Success };
    }

    private BrokerReply ListMachineTransactions(BrokerRequest request)
    {
        // Sorted by StartedAtUtc, newest first, and capped at MaxListedTransactions; each summary
        // gets its own array copy of the tweak ids.
        var summaries = _engine.History
            .OrderByDescending(t => t.StartedAtUtc)
            .Take(MaxListedTransactions)
            .Select(t => new BrokerTransactionSummary(
                t.Id,
                t.StartedAtUtc,
                t.TweakIds.ToArray(),
                t.IsCommitted))
            .ToArray();
        return new BrokerReply { Id = request.Id, Ok = true, Transactions = summaries };
    }

    private async System.Threading.Tasks.Task<BrokerReply> StretchWriteCustomModeAsync(BrokerRequest request, CancellationToken ct)
    {
        // Both dimensions must be present, and the pattern binds them to width and height for use
        // below.
        if (request.Width is not { } width || request.Height is not { } height ||
            width < MinStretchWidth || width > MaxStretchWidth ||
            height < MinStretchHeight || height > MaxStretchHeight)
        {
            return Error(request.Id, "bad_request");
        }
        if (_stretchOps is null)
            return Error(request.Id, "not_allowed");
        var outcome = await _stretchOps.WriteCustomModeAsync(width, height, ct).ConfigureAwait(false);
        return new BrokerReply
        {
            Id = request.Id,
            Ok = true,
            Success = outcome.Success,
            Route = outcome.Route,
            Strategy = outcome.Strategy,
            FailureReason = outcome.Error,
        };
    }

    private async System.Threading.Tasks.Task<BrokerReply> StretchRemoveCustomModeAsync(BrokerRequest request, CancellationToken ct)
    {
        // No input to check; the reply only says whether the removal succeeded.
        if (_stretchOps is null)
            return Error(request.Id, "not_allowed");
        var success = await _stretchOps.RemoveCustomModeAsync(ct).ConfigureAwait(false);
        return new BrokerReply { Id = request.Id, Ok = true, Success = success };
    }

    private async System.Threading.Tasks.Task<BrokerReply> SetWatchdogPolicyAsync(BrokerRequest request, CancellationToken ct)
    {
        if (request.Enabled is null)
            return Error(request.Id, "bad_request");
        if (_watchdogOps is null)
            return Error(request.Id, "not_allowed");
        // TrialId is optional, but when it is present it must pass the trial id check. LicenseKey
        // and InstanceId are passed on without checks.
        if (request.TrialId is not null && !Licensing.Trial.TrialClient.IsValidId(request.TrialId))
            return Error(request.Id, "bad_request");
        var outcome = await _watchdogOps
            .SetPolicyAsync(request.Enabled.Value, request.LicenseKey, request.InstanceId, ct, request.TrialId)
            .ConfigureAwait(false);
        return new BrokerReply { Id = request.Id, Ok = true, Accepted = outcome.Accepted, Tier = outcome.Tier };
    }

    private async System.Threading.Tasks.Task<BrokerReply> RegisterTrialIdAsync(BrokerRequest request, CancellationToken ct)
    {
        if (!Licensing.Trial.TrialClient.IsValidId(request.TrialId))
            return Error(request.Id, "bad_request");
        if (_trialIdOps is null)
            return Error(request.Id, "not_allowed");
        var id = await _trialIdOps.RegisterAsync(request.TrialId!, ct).ConfigureAwait(false);
        // A null id from the registration is treated as an internal error rather than a result.
        return id is null
            ? Error(request.Id, "internal")
            : new BrokerReply { Id = request.Id, Ok = true, TrialId = id };
    }

    private async System.Threading.Tasks.Task<BrokerReply> GetWatchdogReportAsync(BrokerRequest request, CancellationToken ct)
    {
        if (_watchdogOps is null)
            return Error(request.Id, "not_allowed");
        var report = await _watchdogOps.GetReportAsync(ct).ConfigureAwait(false);
        // RateLimited stays null for a plain report; only runWatchdogNow fills it from its
        // outcome.
        return WatchdogReply(request.Id, report, rateLimited: null);
    }

    private async System.Threading.Tasks.Task<BrokerReply> RunWatchdogNowAsync(BrokerRequest request, CancellationToken ct)
    {
        if (_watchdogOps is null)
            return Error(request.Id, "not_allowed");
        var outcome = await _watchdogOps.RunNowAsync(ct).ConfigureAwait(false);
        return WatchdogReply(request.Id, outcome.Report, outcome.RateLimited);
    }

    /// <summary>
    /// Copies Drifted into an array and turns a null Recent into an empty array, so Recent is never
    /// null in the reply.
    /// </summary>
    private static BrokerReply WatchdogReply(string id, BrokerWatchdogReport report, bool? rateLimited) =>
        new()
        {
            Id = id,
            Ok = true,
            LastRunUtc = report.LastRunUtc,
            Drifted = report.Drifted.ToArray(),
            Recent = report.Recent?.ToArray() ?? Array.Empty<BrokerWatchdogEvent>(),
            RateLimited = rateLimited,
        };

    private async System.Threading.Tasks.Task<BrokerReply> CaptureFrameTimesAsync(BrokerRequest request, CancellationToken ct)
    {
        var processName = request.ProcessName;
        int seconds;
        if (processName is null || !ProcessNamePattern.IsMatch(processName) ||
            request.Seconds is not { } s || s < MinCaptureSeconds || s > MaxCaptureSeconds)
        {
            return Error(request.Id, "bad_request");
        }
        // Assigned only after every check above has passed.
        seconds = s;
        if (_frameCaptureOps is null)
            return Error(request.Id, "not_allowed");

        var attempt = await _frameCaptureOps.CaptureAsync(processName, seconds, ct).ConfigureAwait(false);
        // When a capture is already running, the reply is the "busy" error and no summary is read.
        if (attempt.IsBusy)
            return Error(request.Id, "busy");
        var summary = attempt.Summary;
        return new BrokerReply
        {
            Id = request.Id,
            Ok = true,
            Frames = summary.Frames,
            DurationSeconds = summary.DurationSeconds,
            AverageFps = summary.AverageFps,
            OnePercentLowFps = summary.OnePercentLowFps,
            P99FrameTimeMs = summary.P99FrameTimeMs,
            FpsPerSecond = summary.FpsPerSecond?.ToArray(),
            WindowP99FrameTimeMs = summary.WindowP99FrameTimeMs.ToArray(),
            PresentMode = summary.PresentMode,
            PresentModeChanged = summary.PresentModeChanged,
            CaptureUnavailableReason = summary.UnavailableReason,
            AverageGpuBusyMs = summary.AverageGpuBusyMs,
            AverageCpuBusyMs = summary.AverageCpuBusyMs,
        };
    }

    private async System.Threading.Tasks.Task<BrokerReply> StageUpdateAsync(BrokerRequest request, CancellationToken ct)
    {
        if (_updateOps is null)
            return Error(request.Id, "not_allowed");
        var outcome = await _updateOps.StageAsync(ct).ConfigureAwait(false);
        // Busy becomes an error, but any other failure is an Ok reply that carries the failure
        // text.
        if (outcome.IsBusy)
            return Error(request.Id, "busy");
        return new BrokerReply { Id = request.Id, Ok = true, UpdateVersion = outcome.Version, FailureReason = outcome.Failure };
    }

    private async System.Threading.Tasks.Task<BrokerReply> InstallUpdateAsync(BrokerRequest request, BrokerCaller? caller, CancellationToken ct)
    {
        if (request.RelaunchVisible is not { } relaunchVisible)
            return Error(request.Id, "bad_request");
        // Installing needs a known caller with a positive process id and session id, and that
        // caller is then passed to the installer.
        if (_updateOps is null || caller is null || caller.ProcessId <= 0 || caller.SessionId <= 0)
            return Error(request.Id, "not_allowed");

        var outcome = await _updateOps.InstallAsync(caller, relaunchVisible, ct).ConfigureAwait(false);
        return new BrokerReply { Id = request.Id, Ok = true, UpdateVersion = outcome.Version, FailureReason = outcome.Failure };
    }

    /// <summary>
    /// Exactly 32 hex digits in either case, for example "0123456789abcdef0123456789ABCDEF"; null,
    /// 31 characters or a 'g' fails.
    /// </summary>
    private static bool IsValidTransactionId(string? id) =>
        id is { Length: 32 } && id.All(Uri.IsHexDigit);

    /// <summary>
    /// A null id becomes an empty string so that an error reply always carries an Id.
    /// </summary>
    private static BrokerReply Error(string? id, string code) =>
        new() { Id = id ?? string.Empty, Ok = false, Error = code };
}
