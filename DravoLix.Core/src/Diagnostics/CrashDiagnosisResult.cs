namespace DravoLix.Core.Diagnostics;

/// <summary>
/// Aggregated output of the Agent's crash diagnosis engine.
/// </summary>
/// <param name="Findings">Matched pattern rules.</param>
/// <param name="SummaryText">Human-readable plain-text summary.</param>
/// <param name="AntiCheatGuideUrl">URL to the anti-cheat guide surfaced to the user.</param>
public sealed record CrashDiagnosisResult(
    IReadOnlyList<CrashFinding> Findings,
    string                      SummaryText,
    string?                     AntiCheatGuideUrl
)
{
    /// <summary>True when at least one crash pattern was matched.</summary>
    public bool HasFindings => Findings.Count > 0;
}
