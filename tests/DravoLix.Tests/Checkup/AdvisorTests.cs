using DravoLix.Core.Advisor;
using DravoLix.Core.Advisor.Scoring;
using DravoLix.Core.TweakEngine;
using DravoLix.Tests.Fakes;

namespace DravoLix.Tests.Checkup;

public sealed class AdvisorTests
{
    [Fact]
    public async Task AdvisorRanksProblemsAndSurvivesAFailingDetector()
    {
        var tweaks = new ITweak[]
        {
            new FakeTweak("partial.safe", TweakState.PartiallyApplied),
            new FakeTweak("missing.advanced", TweakState.NotApplied, TweakRisk.Advanced),
            new FakeTweak("broken", TweakState.Unknown),
            new FakeTweak("done", TweakState.Applied),
            new FakeReportOnlyTweak("missing.safe.reportonly", TweakState.NotApplied),
            new FakeTweak("missing.safe", TweakState.NotApplied),
        };

        var scan = await new Advisor(new FakeElevation(false)).ScanFullAsync(tweaks);

        // Not applied before partly applied, Safe before Advanced, actionable before report-only.
        Assert.Equal(["missing.safe", "missing.safe.reportonly", "missing.advanced", "partial.safe"],
            scan.Recommendations.Select(r => r.Tweak.Id));
        Assert.Equal([0, 1, 2, 3], scan.Recommendations.Select(r => r.Rank));
        Assert.EndsWith("the article covers the steps.", scan.Recommendations[1].Rationale);
        Assert.Equal(tweaks.Select(t => t.Id), scan.Detections.Select(d => d.Tweak.Id));
        Assert.Equal(TweakState.Unknown, scan.Detections[2].Result.State);
    }

    [Theory]
    // Safe weighs 3, Moderate 2, Advanced 1; applied earns all, partly applied half.
    [InlineData(new[] { "Applied/Safe", "NotApplied/Advanced" }, 75, ScoreBand.Good)]
    [InlineData(new[] { "PartiallyApplied/Safe", "Applied/Moderate" }, 70, ScoreBand.Fair)]
    [InlineData(new[] { "NotApplied/Safe", "Applied/Moderate" }, 40, ScoreBand.Poor)]
    // Unknown detections neither help nor hurt.
    [InlineData(new[] { "Applied/Safe", "Unknown/Safe" }, 100, ScoreBand.Excellent)]
    [InlineData(new[] { "Unknown/Safe" }, 0, ScoreBand.Unknown)]
    public void ScoreWeighsEachReadDetectionByRisk(string[] detections, int score, ScoreBand band)
    {
        var population = detections.Select((d, i) =>
        {
            var parts = d.Split('/');
            var tweak = new FakeTweak("t" + i, TweakState.Applied, Enum.Parse<TweakRisk>(parts[1]));
            return new ScoredDetection(tweak, new(Enum.Parse<TweakState>(parts[0]), "", default));
        }).ToList();

        Assert.Equal(new ScoreResult(score, band), new ScoreCalculator().Calculate(population));
    }
}
