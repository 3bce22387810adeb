using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using DravoLix.Core.Platform;
using Microsoft.Extensions.Hosting;

namespace DravoLix.Core.Broker;

/// <summary>
/// The service's end of the named pipe. Each connection is checked first: only the installed
/// program's own executable may talk to the service. Then every request line is handed to the
/// dispatcher and its reply written back, until the client closes the pipe.
/// </summary>
public sealed class BrokerServer : BackgroundService
{
    public const string DefaultPipeName = "DravoLixBroker";

    private readonly BrokerRequestDispatcher _dispatcher;
    private readonly IPipeClientIdentity _identity;
    private readonly ILog _log;
    private readonly string _expectedClientImagePath;
    private readonly string _pipeName;

    /// <param name="expectedClientImagePath">The only executable allowed to connect; by default the
    /// service's own executable, which is the installed program.</param>
    public BrokerServer(
        BrokerRequestDispatcher dispatcher,
        IPipeClientIdentity identity,
        ILog log,
        string? expectedClientImagePath = null,
        string pipeName = DefaultPipeName)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _identity = identity ?? throw new ArgumentNullException(nameof(identity));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _expectedClientImagePath = expectedClientImagePath ?? Environment.ProcessPath ?? string.Empty;
        _pipeName = pipeName;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try
            {
                pipe = CreatePipe();
            }
            catch (Exception ex)
            {
                TryLog("[broker] could not open the pipe: " + ex.Message);
                await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken).ConfigureAwait(false);
                continue;
            }

            try
            {
                await pipe.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                break;
            }
            catch (Exception ex)
            {
                TryLog("[broker] waiting for a client failed: " + ex.Message);
                await pipe.DisposeAsync().ConfigureAwait(false);
                continue;
            }

            // Each client is served on its own, so a long capture does not hold up the next caller.
            _ = ServeAsync(pipe, stoppingToken);
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using var _ = pipe;
        try
        {
            var clientImage = _identity.GetClientImagePath(pipe.SafePipeHandle);
            if (clientImage is null || !BrokerClientAuthorization.IsAuthorized(clientImage, _expectedClientImagePath))
            {
                TryLog("[broker] refused a client: " + (clientImage ?? "unknown image"));
                // The request is read (never parsed) before the refusal, so closing leaves no unread
                // bytes behind that would reset the connection before the client reads why.
                await BrokerLineProtocol.ReadLineAsync(pipe, ct).ConfigureAwait(false);
                await WriteAsync(pipe, new BrokerReply { Ok = false, Error = "not_authorized" }, ct).ConfigureAwait(false);
                return;
            }

            var caller = _identity.GetCaller(pipe.SafePipeHandle);
            while (!ct.IsCancellationRequested)
            {
                var line = await BrokerLineProtocol.ReadLineAsync(pipe, ct).ConfigureAwait(false);
                if (line is null)
                    return;
                // A line that filled the whole cap had no newline in it: the rest of it is still in
                // the pipe, so nothing after it can be read as a request.
                if (Encoding.UTF8.GetByteCount(line) >= BrokerLineProtocol.MaxLineBytes)
                {
                    await WriteAsync(pipe, new BrokerReply { Ok = false, Error = "bad_request" }, ct).ConfigureAwait(false);
                    return;
                }
                var reply = BrokerJson.TryParseRequest(line, out var request)
                    ? await _dispatcher.DispatchAsync(request, ct, caller).ConfigureAwait(false)
                    : new BrokerReply { Ok = false, Error = "bad_request" };
                await WriteAsync(pipe, reply, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // A client that went away mid-reply ends only its own connection.
            TryLog("[broker] connection ended: " + ex.Message);
        }
    }

    private static async Task WriteAsync(Stream pipe, BrokerReply reply, CancellationToken ct)
    {
        await pipe.WriteAsync(BrokerLineProtocol.Encode(BrokerJson.Serialize(reply)), ct).ConfigureAwait(false);
        await pipe.FlushAsync(ct).ConfigureAwait(false);
    }

    private NamedPipeServerStream CreatePipe()
    {
        if (OperatingSystem.IsWindows())
        {
            return NamedPipeServerStreamAcl.Create(
                _pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, CreateSecurity());
        }
        return new NamedPipeServerStream(
            _pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    }

    /// <summary>
    /// Signed-in users may read and write the pipe (the executable check above decides who is
    /// served); only SYSTEM and Administrators may do more. Without this the default pipe ACL gives
    /// other users read access only, and the program could not send a request.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static PipeSecurity CreateSecurity()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        return security;
    }

    private void TryLog(string message)
    {
        try { _log.Line(message); } catch { }
    }
}
