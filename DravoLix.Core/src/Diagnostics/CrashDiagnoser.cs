using System.Text.RegularExpressions;
using DravoLix.Core.GameLayer;

namespace DravoLix.Core.Diagnostics;

/// <summary>
/// Turns raw Windows event-log evidence (collected by <see cref="CrashEvidenceCollector"/>)
/// into plain-language findings, each optionally linked to the most relevant guide.
/// Pure logic — no I/O — so it works against in-memory <see cref="EventEvidence"/> values.
/// </summary>
/// <remarks>
/// Every message here is deliberately phrased as a likely cause derived from correlated
/// evidence, never a certainty — Windows event logs can be missing, truncated, or rotated.
/// </remarks>
public static class CrashDiagnoser
{
    /// <summary>
    /// Every guide link starts here; BuildGuideUrl appends a path and the tracking query.
    /// </summary>
    private const string GuideBaseUrl = "https://gameguides.example";
    private const string AntiCheatGuidePath = "/blog/topics/anti-cheat/";

    /// <summary>
    /// Matched with StartsWith, case-insensitive, against the faulting module name.
    /// </summary>
    private static readonly string[] GpuDriverModulePrefixes =
        { "nvwgf2umx", "nvlddmkm", "amdxx64", "atiumd", "igd", "d3d12", "dxgi" };

    /// <summary>
    /// Matched as case-insensitive substrings anywhere in the faulting module name.
    /// </summary>
    private static readonly string[] AntiCheatModuleSubstrings =
        { "EasyAntiCheat", "BEClient", "vgk", "vgc" };

    /// <summary>
    /// Games that have a dedicated guide page under the
    /// <c>/{SiteSlugPrefix}-stuttering-fix/</c> path — the only games a per-game guide link
    /// is ever returned for.
    /// </summary>
    private static readonly HashSet<string> GamesWithAGuide = new(StringComparer.Ordinal)
    {
        "fortnite", "valorant", "apex-legends", "cs2",
    };

    /// <summary>
    /// Evaluates the correlation rules in order and returns every finding that fired, or a
    /// calm "no recent stability issues" result if none did.
    /// </summary>
    /// <param name="evidenceByKey">
    /// Collected evidence per <see cref="CrashEvidenceQueries"/> key, as returned by
    /// <see cref="CrashEvidenceCollector.CollectAll"/>. A missing key is treated as "no
    /// evidence found for that query" rather than an error.
    /// </param>
    /// <param name="selectedGame">
    /// The game the crash context was captured in, if any. Used to (a) verify an application
    /// crash is actually about that game's executable and (b) prefer game-specific wording
    /// over generic text. Pass null when no game is selected.
    /// </param>
    /// <param name="nowUtc">The current UTC time.</param>
    public static CrashDiagnosisResult Diagnose(
        IReadOnlyDictionary<string, IReadOnlyList<EventEvidence>> evidenceByKey,
        KnownGame? selectedGame,
        DateTimeOffset nowUtc)
    {
        // Findings keep rule order: GPU reset, game crash, hardware, bluescreen, shutdown, hang.
        var findings = new List<CrashFinding>();

        // Rule 1 — GPU driver reset. The single strongest signal for a low-level GPU hang.
        var gpuResets = Get(evidenceByKey, CrashEvidenceQueries.Keys.GpuReset);
        if (gpuResets.Count > 0)
        {
            var latest = gpuResets.Max(e => e.TimeUtc);
            findings.Add(new CrashFinding(
                Code: "gpu_driver_reset",
                Confidence: CrashFindingConfidence.High,
                Message: $"Most likely cause: your graphics driver stopped responding and Windows restarted it " +
                         $"({gpuResets.Count} time(s), last on {latest:d}). This is the classic cause of " +
                         "\"DXGI device hung\" crashes.",
                GuideUrl: BuildGuideUrl("/dxgi-error-device-hung-fix/", "gpu_driver_reset")));
        }

        // Rule 2 — application crash, correlated to the selected game when one is known.
        var gameProcessNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // With a game selected, only its executables count. Otherwise any known game's executable
        // matches, and the message falls back to the executable name.
        if (selectedGame is not null)
        {
            foreach (var exe in selectedGame.ExeNames)
                gameProcessNames.Add(exe);
        }
        else
        {
            foreach (var game in KnownGames.All)
                foreach (var exe in game.ExeNames)
                    gameProcessNames.Add(exe);
        }

        var appCrashes = Get(evidenceByKey, CrashEvidenceQueries.Keys.AppCrash);
        // Every matching crash record adds its own finding, so repeated crashes give repeated
        // findings. There is no break here, unlike the hang rule.
        foreach (var crashEvidence in appCrashes)
        {
            if (!TryParseAppCrash(crashEvidence, out var appName, out var moduleName, out var exceptionCode))
                continue;

            // The set was built with OrdinalIgnoreCase, so executable names match regardless of
            // case.
            if (!gameProcessNames.Contains(appName))
                continue;

            var gameName = selectedGame?.DisplayName ?? appName;

            // The driver-module check wins, so a driver crash with 0xC0000005 is reported only as
            // game_crash_gpu_module. Crashes outside driver modules with any other exception code
            // add nothing.
            if (GpuDriverModulePrefixes.Any(prefix => moduleName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            {
                findings.Add(new CrashFinding(
                    Code: "game_crash_gpu_module",
                    Confidence: CrashFindingConfidence.High,
                    Message: $"Most likely cause: {gameName} crashed inside the graphics driver.",
                    GuideUrl: BuildGuideUrl("/dxgi-error-device-removed-fix/", "game_crash_gpu_module")));
            }
            else if (string.Equals(exceptionCode, "c0000005", StringComparison.OrdinalIgnoreCase))
            {
                string? guideUrl;
                // The anti-cheat link takes precedence over the per-game guide.
                if (AntiCheatModuleSubstrings.Any(s => moduleName.Contains(s, StringComparison.OrdinalIgnoreCase)))
                {
                    // The same anti-cheat path is reused by the no-findings footer.
                    guideUrl = BuildGuideUrl(AntiCheatGuidePath, "game_crash_access_violation");
                }
                else if (selectedGame is not null && GamesWithAGuide.Contains(selectedGame.Id))
                {
                    // Reached only with a selected game that has a guide. With no selection and no
                    // anti-cheat module, the finding carries no link.
                    guideUrl = BuildGuideUrl($"/{selectedGame.SiteSlugPrefix}-stuttering-fix/", "game_crash_access_violation");
                }
                else
                {
                    guideUrl = null;
                }

                findings.Add(new CrashFinding(
                    Code: "game_crash_access_violation",
                    Confidence: CrashFindingConfidence.Medium,
                    Message: $"Most likely cause: {gameName} crashed with an access violation (0xC0000005) in {moduleName}.",
                    GuideUrl: guideUrl));
            }
        }

        // Rule 3 — WHEA-Logger hardware error.
        var whea = Get(evidenceByKey, CrashEvidenceQueries.Keys.Whea);
        // Events are split by ID: 18 is fatal, 19 and 47 are corrected CPU/memory, and 17 is
        // corrected link.
        var wheaFatal = whea.Count(e => e.EventId == 18);
        var wheaCorrectedCpuMem = whea.Count(e => e.EventId is 19 or 47);
        var wheaCorrectedLink = whea.Count(e => e.EventId == 17);

        // A fatal error suppresses the corrected CPU/memory finding, and fewer than 3 corrected
        // ones report nothing. The PCIe check below runs independently.
        if (wheaFatal > 0)
        {
            findings.Add(new CrashFinding(
                Code: "hardware_fatal",
                Confidence: CrashFindingConfidence.High,
                Message: "Most likely cause: Windows logged a fatal hardware error. Unstable overclocks or memory " +
                         "(XMP/EXPO) are the most common cause on gaming PCs.",
                GuideUrl: BuildGuideUrl("/how-to-enable-xmp-or-expo-for-gaming/", "hardware_fatal")));
        }
        else if (wheaCorrectedCpuMem >= 3)
        {
            findings.Add(new CrashFinding(
                Code: "hardware_corrected_cpu_mem",
                Confidence: CrashFindingConfidence.Medium,
                Message: $"Most likely cause: Windows corrected {wheaCorrectedCpuMem} CPU/memory errors. Often " +
                         "harmless, but a sign of an unstable overclock or undervolt.",
                GuideUrl: BuildGuideUrl("/how-to-enable-xmp-or-expo-for-gaming/", "hardware_corrected_cpu_mem")));
        }

        // Only 50 or more corrected link errors are reported, and only at Low confidence.
        if (wheaCorrectedLink >= 50)
        {
            findings.Add(new CrashFinding(
                Code: "hardware_corrected_pcie",
                Confidence: CrashFindingConfidence.Low,
                Message: $"Many corrected PCIe errors ({wheaCorrectedLink}) — usually harmless link power-saving " +
                         "noise; worth checking only if you also see crashes.",
                GuideUrl: null));
        }

        // Rule 4 — BugCheck (blue screen), correlated by bug-check code where possible.
        var bugchecks = Get(evidenceByKey, CrashEvidenceQueries.Keys.Bugcheck);
        if (bugchecks.Count > 0)
        {
            // Records without a hex token are dropped, so codes can be shorter than
            // bugchecks.Count.
            var codes = bugchecks
                .Select(ExtractBugcheckCode)
                .Where(c => c is not null)
                .Select(c => c!)
                .ToList();

            // 0x116 is tested first, so when both codes appear the device-hung guide is linked.
            var guideUrl = codes.Any(c => string.Equals(c, "0x116", StringComparison.OrdinalIgnoreCase))
                ? BuildGuideUrl("/dxgi-error-device-hung-fix/", "bluescreen")
                : codes.Any(c => string.Equals(c, "0x124", StringComparison.OrdinalIgnoreCase))
                    ? BuildGuideUrl("/how-to-enable-xmp-or-expo-for-gaming/", "bluescreen")
                    : null;

            // Duplicates are removed only in the text; the count in the message still includes
            // every record.
            var codesSuffix = codes.Count > 0 ? $" ({string.Join(", ", codes.Distinct())})" : string.Empty;

            findings.Add(new CrashFinding(
                Code: "bluescreen",
                Confidence: CrashFindingConfidence.High,
                Message: $"Most likely cause: your PC blue-screened ({bugchecks.Count} time(s)){codesSuffix}.",
                GuideUrl: guideUrl));
        }

        // Rule 5 — unexpected power loss, skipping any kernel-power event that co-occurs with a
        // BugCheck (i.e. the shutdown was the BSOD, not an independent power event).
        var kernelPower = Get(evidenceByKey, CrashEvidenceQueries.Keys.KernelPower);
        // A power event within 5 minutes either side of any bugcheck is dropped, bounds inclusive.
        // For example, a bugcheck at T hides power events from T−5 to T+5 minutes.
        var unexpectedShutdowns = kernelPower.Where(kp =>
            !bugchecks.Any(bc => Math.Abs((bc.TimeUtc - kp.TimeUtc).TotalMinutes) <= 5)).ToList();

        if (unexpectedShutdowns.Count > 0)
        {
            findings.Add(new CrashFinding(
                Code: "unexpected_shutdown",
                Confidence: CrashFindingConfidence.Medium,
                Message: $"Most likely cause: your PC turned off unexpectedly {unexpectedShutdowns.Count} time(s) " +
                         "(power loss, PSU, or a hard freeze).",
                GuideUrl: null));
        }

        // Rule 6 — application hang, only when it involves the selected game.
        var appHangs = Get(evidenceByKey, CrashEvidenceQueries.Keys.AppHang);
        foreach (var hangEvidence in appHangs)
        {
            // Property 0 is the hung application's name; a record with no properties yields an
            // empty name.
            var appName = hangEvidence.Properties.Count > 0 ? hangEvidence.Properties[0] : string.Empty;
            if (!gameProcessNames.Contains(appName))
                continue;

            var gameName = selectedGame?.DisplayName ?? appName;
            findings.Add(new CrashFinding(
                Code: "game_hang",
                Confidence: CrashFindingConfidence.Medium,
                Message: $"Most likely cause: {gameName} stopped responding and was closed.",
                GuideUrl: null));
            // At most one hang finding is added, for the first matching record.
            break;
        }

        // Reached only when no rule fired. The "7 days" wording matches the query lookback window.
        if (findings.Count == 0)
        {
            // Fallback: nothing correlated in the last 7 days.
            return new CrashDiagnosisResult(
                Findings: Array.Empty<CrashFinding>(),
                SummaryText: "Windows recorded no crash, driver reset or hardware error in the last 7 days. " +
                         "If your game still won't start, the anti-cheat guides are the next place to look.",
                AntiCheatGuideUrl: BuildGuideUrl(AntiCheatGuidePath, "already_optimal"));
        }

        return new CrashDiagnosisResult(
            Findings: findings,
            SummaryText: "These are clues from Windows' own logs, not certainty.",
            AntiCheatGuideUrl: null);
    }

    /// <summary>
    /// Parses the fixed indices of an Application Error (Event ID 1000) record. Returns false
    /// if the record doesn't carry enough properties or its exception-code slot isn't valid hex.
    /// </summary>
    private static bool TryParseAppCrash(
        EventEvidence evidence,
        out string appName,
        out string moduleName,
        out string exceptionCode)
    {
        appName = string.Empty;
        moduleName = string.Empty;
        exceptionCode = string.Empty;

        // Index 6 is the highest one read, so records with fewer than 7 properties are rejected.
        if (evidence.Properties.Count < 7)
            return false;

        var candidateCode = evidence.Properties[6];
        // The whole value must be hex digits with no "0x" prefix. An empty string fails because +
        // needs at least one digit.
        if (!Regex.IsMatch(candidateCode, "^[0-9a-fA-F]+$"))
            return false;

        // Indices 0, 3 and 6 hold the application, module and exception code.
        appName = evidence.Properties[0];
        moduleName = evidence.Properties[3];
        exceptionCode = candidateCode;
        return true;
    }

    /// <summary>
    /// Extracts the first <c>0x[0-9a-fA-F]+</c>-shaped token from any of the record's
    /// properties, or null if none is found. This scans the whole property array rather
    /// than assuming a fixed position for the bug-check code.
    /// </summary>
    private static string? ExtractBugcheckCode(EventEvidence evidence)
    {
        foreach (var property in evidence.Properties)
        {
            // The first property containing a match wins, and later properties are not scanned.
            // Windows writes the code zero-padded ("0x00000116"); the leading zeros are dropped so
            // it reads, and compares, as "0x116".
            var match = Regex.Match(property, @"0x0*([0-9a-fA-F]+)");
            if (match.Success)
                return "0x" + match.Groups[1].Value;
        }

        return null;
    }

    /// <summary>
    /// code becomes the campaign suffix; for example, "bluescreen" yields
    /// utm_campaign=diag_bluescreen.
    /// </summary>
    private static string BuildGuideUrl(string path, string code) =>
        $"{GuideBaseUrl}{path}?utm_source=dravolix&utm_medium=app&utm_campaign=diag_{code}";

    /// <summary>
    /// A missing key yields an empty list, so that rule finds nothing instead of throwing.
    /// </summary>
    private static IReadOnlyList<EventEvidence> Get(
        IReadOnlyDictionary<string, IReadOnlyList<EventEvidence>> evidenceByKey,
        string key) =>
        evidenceByKey.TryGetValue(key, out var value) ? value : Array.Empty<EventEvidence>();
}
