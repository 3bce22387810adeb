namespace DravoLix.Core.Broker;

using Microsoft.Win32.SafeHandles;

/// <summary>
/// Only GetCaller produces this record. Its default interface body returns null, so an implementer
/// that does not override it never yields a caller, and consumers must handle null.
/// </summary>
public sealed record BrokerCaller(int ProcessId, int SessionId);

/// <summary>
/// Interface for resolving the identity of a client connecting to the broker pipe.
/// </summary>
public interface IPipeClientIdentity
{
    /// <summary>
    /// Resolves the process and session IDs of the connected client process.
    /// </summary>
    /// <param name="pipeHandle">The handle of the named pipe connected to the client process.</param>
    /// <returns>A <see cref="BrokerCaller"/> containing the client's process and session IDs, or <see langword="null"/> if the identity cannot be resolved.</returns>
    BrokerCaller? GetCaller(SafePipeHandle pipeHandle) => null;

    /// <summary>
    /// Resolves the full image path of the connected client process.
    /// </summary>
    /// <param name="pipeHandle">The handle of the named pipe connected to the client process.</param>
    /// <returns>The fully qualified path of the client process executable, or <see langword="null"/> if the identity cannot be resolved.</returns>
    string? GetClientImagePath(SafePipeHandle pipeHandle);
}
