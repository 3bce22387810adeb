namespace DravoLix.Core.Timer;

/// <summary>
/// The system timer resolution call (ntdll NtSetTimerResolution), in 100 ns units, so tests
/// don't need a live host.
/// </summary>
public interface ITimerResolutionApi
{
    /// <summary>
    /// Requests <paramref name="desired100ns"/> for this process (<paramref name="set"/> true) or
    /// withdraws the request (false). Returns the NTSTATUS (0 on success) and the resolution in
    /// force afterwards.
    /// </summary>
    int SetTimerResolution(uint desired100ns, bool set, out uint current100ns);
}
