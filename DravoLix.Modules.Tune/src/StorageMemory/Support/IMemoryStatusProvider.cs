namespace DravoLix.Modules.Tune.Tweaks.StorageMemory.Support;

/// <summary>
/// Abstraction over the host's physical-memory backing so unit tests don't need a
/// real PINVOKE call to verify policy.
/// </summary>
public interface IMemoryStatusProvider
{
    /// <summary>
    /// Returns the current available-bytes + total-bytes reading, or
    /// <c>null</c> when the host couldn't be queried.
    /// </summary>
    PhysicalMemoryReading? TryRead();
}
