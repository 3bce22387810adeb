namespace DravoLix.Core.Efficacy;

/// <summary>
/// A small snapshot of the machine's context at one moment in a paired run. Intentionally
/// coarse (just process identity, power state and visible core count), because it exists
/// only to answer "did something obvious change between the baseline and follow-up
/// measurements?".
/// </summary>
public sealed record RunEnvironmentSnapshot(
    string? ForegroundProcessName,
    string? ActiveGameExe,
    bool IsOnBattery,
    int ProcessorCount);

/// <summary>
/// Captures a <see cref="RunEnvironmentSnapshot"/> at a paired run's baseline and follow-up
/// measurement points.
/// </summary>
public interface IRunEnvironmentProbe
{
    /// <summary>
    /// Takes one snapshot.
    /// </summary>
    RunEnvironmentSnapshot Capture();
}

/// <summary>
/// A probe that returns a snapshot with no process names, no battery use and the current
/// processor count, for efficacy runs where environment drift detection is not wanted.
/// </summary>
public sealed class NullRunEnvironmentProbe : IRunEnvironmentProbe
{
    /// <summary>
    /// The probe holds no state, so this one shared instance serves every run.
    /// </summary>
    public static readonly NullRunEnvironmentProbe Instance = new();

    /// <summary>
    /// Both process names are null on each capture, and string.Equals treats two nulls as equal.
    /// Battery is always false. So only a change in processor count between two captures can
    /// produce a drift reason.
    /// </summary>
    public RunEnvironmentSnapshot Capture() => new(
        ForegroundProcessName: null,
        ActiveGameExe: null,
        IsOnBattery: false,
        ProcessorCount: Environment.ProcessorCount);
}
