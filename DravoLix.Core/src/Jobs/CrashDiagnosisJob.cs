using DravoLix.Core.Diagnostics;
using DravoLix.Core.Platform;
using DravoLix.Core.TweakEngine;

namespace DravoLix.Core.Jobs;

/// <summary>
/// Crash / will-not-start job: read-only by design - it only reads Windows' own crash records
/// and a couple of common system checks, and explains what it finds. It never changes anything,
/// so the plan runs freely for every user and UndoAsync has nothing to revert.
/// </summary>
public sealed class CrashDiagnosisJob : IJob
{
    private readonly IEventLogSource _eventLogSource;
    private readonly ITweakCatalog _catalog;
    private readonly ITelemetryService _telemetry;

    public CrashDiagnosisJob(IEventLogSource eventLogSource, ITweakCatalog catalog, ITelemetryService telemetry)
    {
        _eventLogSource = eventLogSource;
        _catalog = catalog;
        _telemetry = telemetry;
    }

    /// <inheritdoc />
    public JobKind Kind => JobKind.CrashDiagnosis;

    /// <inheritdoc />
    public string Title => "My game crashes or won't start";

    /// <inheritdoc />
    public string Summary => "Read Windows' crash records and find the likely cause.";

    /// <inheritdoc />
    public IReadOnlyList<IJobStep> BuildPlan(JobContext context)
    {
        // One holder per plan. The read step fills it and the report step reads it, so evidence
        // never passes between two plans built from this job.
        var evidenceHolder = new CrashEvidenceHolder();
        return new IJobStep[]
        {
            new ReadRecordsStep(_eventLogSource, evidenceHolder),
            new SystemChecksStep(_catalog),
            new ReportStep(evidenceHolder, _telemetry),
        };
    }

    /// <inheritdoc />
    // Read-only: nothing was changed, so there is nothing to undo.
    public Task<JobOutcome> UndoAsync(JobContext context, CancellationToken ct) =>
        Task.FromResult(JobOutcome.Reverted);

    /// <summary>Carries collected evidence from the read step to the report step on this instance.</summary>
    private sealed class CrashEvidenceHolder
    {
        public IReadOnlyDictionary<string, IReadOnlyList<EventEvidence>>? EvidenceByKey { get; set; }
    }

    /// <summary>Reads each crash-related event-log query.</summary>
    private sealed class ReadRecordsStep : IJobStep
    {
        private readonly IEventLogSource _eventLogSource;
        private readonly CrashEvidenceHolder _holder;

        public ReadRecordsStep(IEventLogSource eventLogSource, CrashEvidenceHolder holder)
        {
            _eventLogSource = eventLogSource;
            _holder = holder;
        }

        public string Id => "crash.read";

        public string Title => "Read Windows' crash records";

        public bool RequiresElevation => false;

        public async Task<JobStepResult> RunAsync(JobContext context, CancellationToken ct)
        {
            var collector = new CrashEvidenceCollector(_eventLogSource);
            // The token is only checked before the collection starts; CollectAll is not given it
            // and runs to the end once started. ConfigureAwait(true) resumes on the caller's
            // context.
            var evidence = await Task.Run(collector.CollectAll, ct).ConfigureAwait(true);
            _holder.EvidenceByKey = evidence;
            int totalEvents = evidence.Values.Sum(v => v.Count);
            // This counts every query, including ones that matched nothing: three queries
            // returning 2, 0 and 1 events give "Checked 3 record types, found 3 matching
            // event(s)."
            int queryCount = CrashEvidenceQueries.All.Count;
            return new JobStepResult(
                JobStepStatus.Succeeded,
                $"Checked {queryCount} record types, found {totalEvents} matching event(s).");
        }
    }

    /// <summary>
    /// A couple of cheap existing checks that a crash is often traced back to - read-only,
    /// and their state is stored in <see cref="JobContext.Values"/>.
    /// </summary>
    private sealed class SystemChecksStep : IJobStep
    {
        private readonly ITweakCatalog _catalog;

        // Existing catalog ids only - never invent new ones here.
        private static readonly string[] CheckIds = { "detect.gpu-driver", "detect.memory-profile" };

        public SystemChecksStep(ITweakCatalog catalog)
        {
            _catalog = catalog;
        }

        public string Id => "crash.checks";

        public string Title => "Check a couple of common contributors";

        public bool RequiresElevation => false;

        public async Task<JobStepResult> RunAsync(JobContext context, CancellationToken ct)
        {
            var entries = new List<string>();
            foreach (string checkId in CheckIds)
            {
                ITweak? tweak = _catalog.Find(checkId);
                // A check id missing from the catalog is skipped silently and is not counted in
                // the message.
                if (tweak is null)
                {
                    continue;
                }
                TweakDetectionResult result = await tweak.DetectAsync(ct).ConfigureAwait(false);
                entries.Add($"{checkId}|{result.State}");
            }
            // Stored as "id|State" pairs joined by ";". It is an empty string when neither check
            // id was found.
            context.Values["crash.systemChecks"] = string.Join(";", entries);
            return new JobStepResult(
                JobStepStatus.Succeeded,
                $"Checked {entries.Count} common contributor(s).");
        }
    }

    /// <summary>
    /// Diagnoses the collected evidence, sends coarse telemetry (finding count and top code only)
    /// and stores the findings; zero findings is still meaningful information ("nothing here"), not an error.
    /// </summary>
    private sealed class ReportStep : IJobStep
    {
        private readonly CrashEvidenceHolder _holder;
        private readonly ITelemetryService _telemetry;

        public ReportStep(CrashEvidenceHolder holder, ITelemetryService telemetry)
        {
            _holder = holder;
            _telemetry = telemetry;
        }

        public string Id => "crash.report";

        public string Title => "What we found";

        public bool RequiresElevation => false;

        public Task<JobStepResult> RunAsync(JobContext context, CancellationToken ct)
        {
            // This is null when the read step did not run or did not finish; diagnosis then runs
            // over no evidence rather than failing.
            var evidenceByKey = _holder.EvidenceByKey
                ?? new Dictionary<string, IReadOnlyList<EventEvidence>>();

            CrashDiagnosisResult result = CrashDiagnoser.Diagnose(evidenceByKey, context.Game, DateTimeOffset.UtcNow);

            // Only the finding count and the first finding's code are sent; top_code is "none"
            // when there are no findings.
            _telemetry.Track(
                "diag_scan_completed",
                new
                {
                    findings = result.Findings.Count,
                    top_code = result.Findings.Count > 0 ? result.Findings[0].Code : "none",
                });

            string? storedGuide = result.AntiCheatGuideUrl;
            // Each finding is one ";"-separated entry with four "|"-separated fields. A missing
            // guide link becomes an empty fourth field, so the field count stays fixed.
            string findingsPayload = string.Join(
                ";",
                result.Findings.Select(f => string.Join("|", f.Code, f.Confidence, f.Message, f.GuideUrl ?? string.Empty)));

            context.Values["crash.findings"] = findingsPayload;
            context.Values["crash.summary"] = result.SummaryText;
            // The key is written only when there is a guide, so readers must treat its absence as
            // no guide.
            if (storedGuide != null)
            {
                context.Values["crash.antiCheatGuideUrl"] = storedGuide;
            }

            context.OutcomeOverride = result.HasFindings
                ? JobOutcome.Findings
                : JobOutcome.AllGood;

            string stepSummary = result.HasFindings
                ? $"Found {result.Findings.Count} likely cause(s)."
                : result.SummaryText;

            return Task.FromResult(new JobStepResult(JobStepStatus.Succeeded, stepSummary));
        }
    }
}
