using DravoLix.Core.Efficacy;
using DravoLix.Core.GameLayer;

namespace DravoLix.Core.Jobs;

/// <summary>
/// The state one run of a job shares between its steps, its undo and the runner's screen.
/// </summary>
public sealed class JobContext
{
    public JobContext(KnownGame? game)
    {
        Game = game;
    }

    /// <summary>The game the run is for, or null for "just my PC".</summary>
    public KnownGame? Game { get; }

    /// <summary>
    /// String values the steps and the user exchange: the user's answers (for example
    /// "stretch.width", "stutter.selected") and what the steps leave for the result screen.
    /// </summary>
    public Dictionary<string, string> Values { get; } = new(StringComparer.Ordinal);

    /// <summary>Facts about the run kept for a support export (numbers, flags and short strings).</summary>
    public Dictionary<string, object> Diagnostics { get; } = new(StringComparer.Ordinal);

    /// <summary>Ids of the committed tweak transactions this run applied, oldest first; undo reverts them newest first.</summary>
    public List<string> AppliedTransactionIds { get; } = new();

    /// <summary>The before/after measurement of this run, when one was taken.</summary>
    public EfficacyResult? Measurement { get; set; }

    /// <summary>An outcome a step decided for the whole run (findings, needs a restart, …); it wins over the runner's own.</summary>
    public JobOutcome? OutcomeOverride { get; set; }
}
