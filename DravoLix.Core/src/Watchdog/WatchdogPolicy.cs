namespace DravoLix.Core.Watchdog;

/// <summary>Persisted watchdog enable state with the license it runs under. <see cref="TrialId"/> is null for real-license runs.</summary>
public sealed record WatchdogPolicy(bool Enabled, string LicenseKey, string InstanceId, string? TrialId = null);
