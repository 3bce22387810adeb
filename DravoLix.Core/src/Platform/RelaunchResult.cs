namespace DravoLix.Core.Platform;

/// <summary>The outcome of an attempt to relaunch the application.</summary>
/// <param name="Outcome">What happened.</param>
/// <param name="Detail">More about it, for the log or the user.</param>
public sealed record RelaunchResult(RelaunchOutcome Outcome, string Detail)
{
    /// <summary>True when the new instance started and this one should exit.</summary>
    public bool ShouldExit => Outcome == RelaunchOutcome.Started;
}
