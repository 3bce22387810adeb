namespace DravoLix.Core.Diagnostics;

/// <summary>
/// A single rule match produced by the diagnosis engine.
/// </summary>
/// <param name="Code">Stable pattern code, e.g. "anticheat_termination".</param>
/// <param name="Confidence">Confidence tier of the finding.</param>
/// <param name="Message">Plain-text message shown to the user in the message box.</param>
/// <param name="GuideUrl">URL of the guide most directly relevant to this finding.</param>
public sealed record CrashFinding(
    string             Code,
    CrashFindingConfidence Confidence,
    string             Message,
    string?            GuideUrl
);
