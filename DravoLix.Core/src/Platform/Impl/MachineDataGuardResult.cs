namespace DravoLix.Core.Platform.Impl;

/// <summary>
/// Outcome of <see cref="MachineDataDirectoryGuard.EnsureSecure"/>: whether the root can be
/// trusted, how many untrusted items were removed, and what happened along the way.
/// </summary>
public sealed record MachineDataGuardResult(bool Secure, int RemovedUntrustedItems, IReadOnlyList<string> Messages);
