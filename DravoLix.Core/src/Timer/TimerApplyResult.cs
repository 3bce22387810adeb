namespace DravoLix.Core.Timer;

/// <summary>
/// The outcome of a timer resolution request: whether Windows took it, and the resolution in
/// force afterwards (which the system may round to what the hardware offers).
/// </summary>
public sealed record TimerApplyResult(bool Success, double ActualMs);
