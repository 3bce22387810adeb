using System.IO.Pipes;
using System.ServiceProcess;
using DravoLix.Core.Platform;

namespace DravoLix.Core.Broker;

/// <summary>
/// Talks to the background service over its named pipe: one connection per request, one request line
/// out and one reply line back. The hello probe decides availability; a request the pipe cannot carry
/// marks the service stopped until the next exchange gets through.
/// </summary>
public sealed class BrokerClient : IBrokerClient
{
    /// <summary>The service's name in the service control manager.</summary>
    public const string ServiceName = "DravoLixBroker";

    private static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(2);

    private readonly string _pipeName;
    private readonly string _appVersion;
    private readonly TimeSpan _connectTimeout;
    private readonly Func<bool> _serviceInstalled;
    private readonly ILog? _log;
    private readonly object _gate = new();
    private BrokerStatus _status = BrokerStatus.Stopped;

    public BrokerClient(
        ILog? log = null,
        string? pipeName = null,
        string? appVersion = null,
        TimeSpan? connectTimeout = null,
        Func<bool>? serviceInstalled = null)
    {
        _log = log;
        _pipeName = pipeName ?? BrokerServer.DefaultPipeName;
        _appVersion = appVersion ?? AppVersion.Resolve();
        _connectTimeout = connectTimeout ?? DefaultConnectTimeout;
        _serviceInstalled = serviceInstalled ?? IsServiceInstalled;
    }

    public event Action? AvailabilityChanged;

    /// <summary>What the last probe or exchange found.</summary>
    private BrokerStatus Status { get { lock (_gate) return _status; } }

    public bool IsAvailable => Status == BrokerStatus.Running;

    public async Task<BrokerStatus> ConnectAsync(CancellationToken ct = default)
    {
        var (reply, reached) = await ExchangeAsync(
            new BrokerRequest { Op = "hello", AppVersion = _appVersion }, ct).ConfigureAwait(false);
        BrokerStatus status;
        if (!reached)
            status = _serviceInstalled() ? BrokerStatus.Stopped : BrokerStatus.Missing;
        // Another protocol or build on the other side of the pipe is not used at all.
        else if (reply.Ok && reply.Protocol == BrokerRequestDispatcher.ProtocolVersion &&
                 string.Equals(reply.ServiceVersion, _appVersion, StringComparison.Ordinal))
            status = BrokerStatus.Running;
        else
            status = BrokerStatus.VersionMismatch;
        SetStatus(status);
        return status;
    }

    public Task<BrokerReply> ApplyTweaksAsync(IReadOnlyList<string> tweakIds, CancellationToken ct = default) =>
        SendAsync(new BrokerRequest { Op = "applyTweaks", TweakIds = tweakIds.ToArray() }, ct);

    public Task<BrokerReply> RevertTransactionAsync(string transactionId, CancellationToken ct = default) =>
        SendAsync(new BrokerRequest { Op = "revertTransaction", TransactionId = transactionId }, ct);

    public Task<BrokerReply> RevertAllAsync(CancellationToken ct = default) =>
        SendAsync(new BrokerRequest { Op = "revertAll" }, ct);

    public Task<BrokerReply> ListMachineTransactionsAsync(CancellationToken ct = default) =>
        SendAsync(new BrokerRequest { Op = "listMachineTransactions" }, ct);

    public Task<BrokerReply> SetWatchdogPolicyAsync(bool enabled, string? licenseKey, string? instanceId, string? trialId, CancellationToken ct = default) =>
        SendAsync(new BrokerRequest { Op = "setWatchdogPolicy", Enabled = enabled, LicenseKey = licenseKey, InstanceId = instanceId, TrialId = trialId }, ct);

    public Task<BrokerReply> GetWatchdogReportAsync(CancellationToken ct = default) =>
        SendAsync(new BrokerRequest { Op = "getWatchdogReport" }, ct);

    public Task<BrokerReply> RunWatchdogNowAsync(CancellationToken ct = default) =>
        SendAsync(new BrokerRequest { Op = "runWatchdogNow" }, ct);

    public Task<BrokerReply> CaptureFrameTimesAsync(string processName, int seconds, CancellationToken ct = default) =>
        SendAsync(new BrokerRequest { Op = "captureFrameTimes", ProcessName = processName, Seconds = seconds }, ct);

    public Task<BrokerReply> RegisterTrialIdAsync(string trialId, CancellationToken ct = default) =>
        SendAsync(new BrokerRequest { Op = "registerTrialId", TrialId = trialId }, ct);

    public Task<BrokerReply> StageUpdateAsync(CancellationToken ct = default) =>
        SendAsync(new BrokerRequest { Op = "stageUpdate" }, ct);

    public Task<BrokerReply> InstallUpdateAsync(bool relaunchVisible, CancellationToken ct = default) =>
        SendAsync(new BrokerRequest { Op = "installUpdate", RelaunchVisible = relaunchVisible }, ct);

    private async Task<BrokerReply> SendAsync(BrokerRequest request, CancellationToken ct)
    {
        var (reply, reached) = await ExchangeAsync(request, ct).ConfigureAwait(false);
        // A pipe that carried nothing marks the service stopped; one that answered while marked
        // stopped brings it back. A version mismatch found by the probe stands.
        var status = Status;
        if (!reached && status == BrokerStatus.Running) SetStatus(BrokerStatus.Stopped);
        else if (reached && status == BrokerStatus.Stopped) SetStatus(BrokerStatus.Running);
        return reply;
    }

    /// <summary>
    /// One round trip. <c>reached</c> is false when no reply line came back at all; a reply that
    /// cannot be read or answers another request becomes Ok=false "bad_reply".
    /// </summary>
    private async Task<(BrokerReply Reply, bool Reached)> ExchangeAsync(BrokerRequest request, CancellationToken ct)
    {
        request = request with { V = BrokerRequestDispatcher.ProtocolVersion, Id = Guid.NewGuid().ToString("N") };
        try
        {
            await using var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync((int)_connectTimeout.TotalMilliseconds, ct).ConfigureAwait(false);
            await pipe.WriteAsync(BrokerLineProtocol.Encode(BrokerJson.Serialize(request)), ct).ConfigureAwait(false);
            await pipe.FlushAsync(ct).ConfigureAwait(false);
            var line = await BrokerLineProtocol.ReadLineAsync(pipe, BrokerLineProtocol.MaxReplyBytes, ct).ConfigureAwait(false);
            if (line is null)
                return (Unavailable(request.Id), false);
            // A reply without an id is the server refusing the connection before it read a request.
            if (!BrokerJson.TryParseReply(line, out var reply) ||
                !(reply.Id == request.Id || (!reply.Ok && reply.Id.Length == 0)))
            {
                TryLog($"[broker] unreadable reply to '{request.Op}'");
                return (new BrokerReply { Id = request.Id, Ok = false, Error = "bad_reply" }, true);
            }
            return (reply, true);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is System.TimeoutException or IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            TryLog($"[broker] '{request.Op}' did not reach the service: {ex.Message}");
            return (Unavailable(request.Id), false);
        }
    }

    private static BrokerReply Unavailable(string id) => new() { Id = id, Ok = false, Error = "unavailable" };

    private void SetStatus(BrokerStatus status)
    {
        bool changed;
        lock (_gate)
        {
            changed = (_status == BrokerStatus.Running) != (status == BrokerStatus.Running);
            _status = status;
        }
        // Raised outside the lock, so a handler that reads the client back cannot deadlock.
        if (changed) AvailabilityChanged?.Invoke();
    }

    private static bool IsServiceInstalled()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            return ServiceController.GetServices().Any(s =>
            {
                using (s) return string.Equals(s.ServiceName, ServiceName, StringComparison.OrdinalIgnoreCase);
            });
        }
        catch
        {
            return false;
        }
    }

    private void TryLog(string message)
    {
        try { _log?.Line(message); } catch { }
    }
}
