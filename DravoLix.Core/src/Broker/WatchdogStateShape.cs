namespace DravoLix.Core.State;

/// <summary>The watchdog part of the broker's report.</summary>
public sealed record WatchdogStateShape;
