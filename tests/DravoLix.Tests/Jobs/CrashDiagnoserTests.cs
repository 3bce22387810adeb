/*
 * Tests CrashDiagnoser.Diagnose, which takes event-log evidence grouped by query key, an optional
 * known game and the current time. It returns findings in rule order with guide links and a
 * summary. Now is fixed so the time windows give the same result on every run.
 */
using DravoLix.Core.Diagnostics;
using DravoLix.Core.GameLayer;

namespace DravoLix.Tests.Jobs;

public sealed class CrashDiagnoserTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Shared helper that builds one event with source "test"; properties stay in the order given.
    /// </summary>
    internal static EventEvidence Event(string log, int id, DateTimeOffset at, params string[] properties) =>
        new(log, "test", id, at, properties);

    [Fact]
    public void Correlates_the_evidence_into_findings_in_rule_order()
    {
        var game = KnownGames.FindById("cs2")!;
        var bugcheckAt = Now.AddHours(-3);
        var evidence = new Dictionary<string, IReadOnlyList<EventEvidence>>
        {
            [CrashEvidenceQueries.Keys.AppCrash] = new[]
            {
                Event("Application", 1000, Now.AddHours(-1),
                    game.ExeNames[0], "1.0", "0", "EasyAntiCheat_EOS.dll", "2.0", "0", "c0000005"),
                // Another program's crash is not the game's.
                Event("Application", 1000, Now.AddHours(-1),
                    "notepad.exe", "1.0", "0", "ntdll.dll", "2.0", "0", "c0000005"),
            },
            [CrashEvidenceQueries.Keys.Bugcheck] = new[]
            {
                Event("System", 1001, bugcheckAt, "The computer has rebooted from a bugcheck. The bugcheck was: 0x00000116"),
            },
            [CrashEvidenceQueries.Keys.KernelPower] = new[]
            {
                Event("System", 41, bugcheckAt.AddMinutes(2)),   // the blue screen's own restart
                Event("System", 41, Now.AddDays(-2)),
            },
        };

        // Two kernel-power events go in. The one two minutes after the bugcheck counts as part of
        // the blue screen, so the shutdown finding counts 1.
        var result = CrashDiagnoser.Diagnose(evidence, game, Now);

        Assert.Equal(
            new[] { "game_crash_access_violation", "bluescreen", "unexpected_shutdown" },
            result.Findings.Select(f => f.Code));
        // The app crash matches the game, so the first finding links to the anti-cheat topic. With
        // findings present, the separate anti-cheat guide is not offered.
        Assert.Contains("/blog/topics/anti-cheat/", result.Findings[0].GuideUrl);
        Assert.Equal(CrashFindingConfidence.High, result.Findings[1].Confidence);
        Assert.Contains("dxgi-error-device-hung-fix", result.Findings[1].GuideUrl);
        Assert.Contains("1 time(s)", result.Findings[2].Message);
        Assert.Null(result.AntiCheatGuideUrl);
    }

    [Fact]
    public void No_evidence_is_a_calm_result_with_the_anti_cheat_guide()
    {
        // No evidence at all and no game.
        var result = CrashDiagnoser.Diagnose(new Dictionary<string, IReadOnlyList<EventEvidence>>(), null, Now);

        Assert.False(result.HasFindings);
        Assert.Contains("last 7 days", result.SummaryText);
        // With nothing found, the summary names the seven-day window, and the anti-cheat guide
        // link is still offered, tagged for this outcome.
        Assert.Contains("utm_campaign=diag_already_optimal", result.AntiCheatGuideUrl);
    }
}
