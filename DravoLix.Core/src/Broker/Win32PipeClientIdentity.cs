/*
 * Identifies the process on the other end of a pipe. Both methods start from the client process id
 * read off the pipe handle. One adds that process's session id, and the other opens the process
 * with limited query rights and reads its full executable path. Any failing Win32 call gives null.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace DravoLix.Core.Broker;

/// <summary>
/// Resolves the process at the other end of a pipe through Win32: its id from the pipe, its session
/// from the id, and its executable from a limited-information handle to the process.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class Win32PipeClientIdentity : IPipeClientIdentity
{
    /// <summary>
    /// The Win32 PROCESS_QUERY_LIMITED_INFORMATION access right, which is enough for
    /// QueryFullProcessImageName.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;

    public BrokerCaller? GetCaller(SafePipeHandle pipeHandle)
    {
        if (!GetNamedPipeClientProcessId(pipeHandle, out var processId)) return null;
        if (!ProcessIdToSessionId(processId, out var sessionId)) return null;
        // The unsigned Win32 ids are cast to int for BrokerCaller.
        return new BrokerCaller((int)processId, (int)sessionId);
    }

    public string? GetClientImagePath(SafePipeHandle pipeHandle)
    {
        if (!GetNamedPipeClientProcessId(pipeHandle, out var processId)) return null;
        using var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process.IsInvalid) return null;
        // 32768 characters holds the longest extended-length path Windows allows.
        var buffer = new char[32768];
        var length = buffer.Length;
        // The size goes in as the buffer's capacity and comes back as the number of characters
        // written, without the terminator. Flags 0 asks for the Win32 path format.
        return QueryFullProcessImageName(process, 0, buffer, ref length) ? new string(buffer, 0, length) : null;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint desiredAccess, bool inheritHandle, uint processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
    private static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, [Out] char[] exeName, ref int size);
}
