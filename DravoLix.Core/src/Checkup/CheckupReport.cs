using System.Text.Json;
using System.Text.Json.Serialization;
using DravoLix.Core.Measurement;
using DravoLix.Core.Platform;

namespace DravoLix.Core.Checkup;

/// <summary>
/// The GUI↔CLI contract of a checkup run (behavior spec §5.8). The CLI writes
/// one per stage; the GUI always mirrors the latest — in that order, so a GUI
/// checkup following a CLI <c>analyze</c> picks up the CLI's verdict, which is
/// the designed handoff. Versioned so an older GUI reading a newer report can
/// refuse rather than misrender.
/// </summary>
public sealed record CheckupReport(
    int SchemaVersion,
    DateTimeOffset CreatedUtc,
    CheckupStage Stage,
    string? GameId,
    int GoalFps,
    SystemProfile Profile,
    int RecommendationCount,
    CheckupBaselineMode? BaselineMode,
    FrameCaptureSummary? Baseline,
    DateTimeOffset? BaselineUtc,
    string? BaselineGameId,
    BottleneckAnalysis Analysis,
    IReadOnlyList<string> PlanTweakIds,
    string? AppliedTransactionId,
    FrameCaptureSummary? After,
    BottleneckAnalysis? AfterAnalysis,
    CheckupResult? Result,
    CheckupShare? Share = null,
    // The hardware class whose held-back upgrade card was offered, if any.
    HardwareClass? HardwareOfferClass = null,
    // The game the measurement actually came from: exe + display name and the cap
    // that was applied — so the verdict speaks a game's language ("X" instead of a
    // bare exe) and the GUI's honest multi-monitor "measured at <cap>" label shows.
    // Optional, so older reports still load and fall back to exe/GameId.
    string? BaselineExeName = null,
    int? CapFps = null,
    string? GameExeName = null,
    string? GameDisplayName = null,
    // The concern that scoped this run ('overall' / 'hitches' / 'cpu' / 'gpu'), kept
    // so the "fix this" recommendation can carry the same lens and open the same
    // (narrow for a System concern) improvement list in the Tweaks section.
    string? Concern = null)
{
    /// <summary>
    /// Bump this whenever the record's shape changes incompatibly; Load rejects any other value.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Spec §5.1: the fix rail reports hardware findings only — software ones
    /// are too easy to flag by mistake when the game is what's actually to blame.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<CheckupFinding> HardwareFindings =>
        (AfterAnalysis ?? Analysis).Findings.Where(finding => finding.Source == FindingSource.Hardware).ToList();
}

/// <summary>
/// The last checkup's report, atomically replaced next to the analyzer's
/// <c>last-analysis.json</c>: the write is the last act of the run, so the
/// GUI never sees a half-applied view.
/// </summary>
public sealed class FileCheckupReportStore : ICheckupReportStore
{
    /// <summary>
    /// Enums are written as names rather than numbers, so the file stays readable by the CLI and
    /// GUI even if enum members are reordered.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly IAppPaths _paths;
    private readonly ILog? _log;

    public FileCheckupReportStore(IAppPaths paths, ILog? log = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _log = log;
    }

    private string FilePath
    {
        get { return Path.Combine(_paths.GetModuleDataDirectory("checkup"), "last-report.json"); }
    }

    public CheckupReport? Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }

            var report = JsonSerializer.Deserialize<CheckupReport>(File.ReadAllText(FilePath), Json);
            // A report whose schema version differs from the current one, in either direction,
            // loads as no report rather than being misread.
            return report?.SchemaVersion == CheckupReport.CurrentSchemaVersion ? report : null;
        }
        catch (Exception ex)
        {
            // Any read or parse failure, including a file in the middle of being replaced, is
            // treated as no report; only the exception type is logged.
            _log?.Line("[checkup] report unreadable, starting fresh: " + ex.GetType().Name);
            return null;
        }
    }

    public void Save(CheckupReport report)
    {
        try
        {
            string path = FilePath;
            // The module directory may not exist on a first run; creating it is a no-op when it
            // already does.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(report, Json));
            // Writing to a side file first and then moving it over the target means a reader sees
            // either the old report or the complete new one, never a partial file.
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            // Save failures are swallowed after logging, so a checkup run still completes when the
            // report cannot be written.
            _log?.Line("[checkup] report save failed: " + ex.GetType().Name);
        }
    }
}
