using DravoLix.Core.TweakEngine;

namespace DravoLix.Core.Advisor.Scoring;

/// <summary>The band a score falls in; <see cref="Unknown"/> when no detection could be read.</summary>
public enum ScoreBand
{
	Unknown = 0,
	Poor = 1,
	Fair = 2,
	Good = 3,
	Excellent = 4,
}

/// <summary>A 0–100 score over a scanned population and the band it falls in.</summary>
public sealed record ScoreResult(int Score, ScoreBand Band);

/// <summary>Scores the detection population of one Advisor sweep.</summary>
public interface IScoreCalculator
{
	ScoreResult Calculate(IReadOnlyList<ScoredDetection> detections);
}

/// <summary>
/// Deterministic scoring: each tweak whose state was read counts with a weight by its risk (a Safe
/// tweak weighs most, as it is the one a tuned PC is expected to have) and earns full credit when
/// applied, half when partially applied, none when not applied. Unknown detections are left out,
/// so a failing detector neither raises nor lowers the score.
/// </summary>
public sealed class ScoreCalculator : IScoreCalculator
{
	public const int ExcellentFrom = 90;
	public const int GoodFrom = 75;
	public const int FairFrom = 50;

	public ScoreResult Calculate(IReadOnlyList<ScoredDetection> detections)
	{
		ArgumentNullException.ThrowIfNull(detections);

		double weight = 0;
		double earned = 0;
		foreach (var detection in detections)
		{
			double? credit = detection.Result.State switch
			{
				TweakState.Applied => 1.0,
				TweakState.PartiallyApplied => 0.5,
				TweakState.NotApplied => 0.0,
				_ => null,
			};
			if (credit is null)
			{
				continue;
			}

			var w = Weight(detection.Tweak.Risk);
			weight += w;
			earned += w * credit.Value;
		}

		if (weight == 0)
		{
			return new ScoreResult(0, ScoreBand.Unknown);
		}

		var score = (int)Math.Round(earned / weight * 100, MidpointRounding.AwayFromZero);
		return new ScoreResult(score, BandOf(score));
	}

	/// <summary>Inclusive lower bounds: 90 is Excellent, 89 Good.</summary>
	public static ScoreBand BandOf(int score) => score switch
	{
		>= ExcellentFrom => ScoreBand.Excellent,
		>= GoodFrom => ScoreBand.Good,
		>= FairFrom => ScoreBand.Fair,
		_ => ScoreBand.Poor,
	};

	private static double Weight(TweakRisk risk) => risk switch
	{
		TweakRisk.Safe => 3,
		TweakRisk.Moderate => 2,
		_ => 1,
	};
}
