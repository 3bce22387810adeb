/*
 * Turns a score result, system context and recommendations into an explain request. Build checks
 * its arguments, sorts recommendations by rank, keeps the first MaxFindings and maps each through
 * ToFindingDto. ToFindingDto flattens a tweak's identity, state, risk and last measured impact
 * into one finding. The payload also carries the uncapped count, so a findings list shorter than
 * that total shows entries were cut.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DravoLix.Core.Advisor.Scoring;

namespace DravoLix.Core.Advisor
{
    /// <summary>
    /// Builds the explain request payload from a score and its recommendations.
    /// Findings are ordered by rank and capped at MaxFindings.
    /// </summary>
    public static class AdvisorExplainRequestBuilder
    {
        public const int CurrentSchemaVersion = 1;
        public const int MaxFindings = 25;

        public static AdvisorExplainRequest Build(
            string? licenseKey,
            string? instanceId,
            string anonId,
            ScoreResult score,
            AdvisorSystemContextDto system,
            IReadOnlyList<Recommendation> recommendations)
        {
            // The anon id must be non-null and non-blank, while a null license key or instance id
            // passes through unchanged.
            ArgumentException.ThrowIfNullOrWhiteSpace(anonId);
            ArgumentNullException.ThrowIfNull(score);
            ArgumentNullException.ThrowIfNull(system);
            ArgumentNullException.ThrowIfNull(recommendations);

            // Lowest rank comes first, and OrderBy is stable, so equal ranks keep their input
            // order; from 40 recommendations only the 25 lowest ranks are sent.
            var findings = recommendations
                .OrderBy(r => r.Rank)
                .Take(MaxFindings)
                .Select(ToFindingDto)
                .ToArray();

            return new AdvisorExplainRequest(
                LicenseKey: licenseKey,
                InstanceId: instanceId,
                AnonId: anonId,
                SchemaVersion: CurrentSchemaVersion,
                Score: score.Score,
                Band: score.Band.ToString(),
                System: system,
                Findings: findings,
                FindingsTotal: recommendations.Count);
        }

        private static AdvisorFindingDto ToFindingDto(Recommendation recommendation)
        {
            var tweak = recommendation.Tweak;
            // The "before" and "after" keys are added only when each value is set, so a tweak with
            // no measured impact gets an empty dictionary rather than null.
            var measured = new Dictionary<string, double>();
            var impact = tweak.LastMeasuredImpact;
            if (impact is not null)
            {
                if (impact.BeforeValue is not null) measured["before"] = impact.BeforeValue.Value;
                if (impact.AfterValue  is not null) measured["after"]  = impact.AfterValue.Value;
            }

            return new AdvisorFindingDto(
                Id: tweak.Id,
                Title: tweak.Name,
                State: recommendation.CurrentState.State.ToString(),
                Risk: tweak.Risk.ToString(),
                Actionable: tweak is TweakEngine.IApplicableTweak,
                Summary: recommendation.CurrentState.Summary,
                Measured: measured);
        }
    }
}
