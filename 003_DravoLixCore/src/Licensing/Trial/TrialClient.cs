namespace DravoLix.Core.Licensing.Trial;

/// <summary>Replies from the trial service.</summary>
public sealed record TrialAnswer(string Arm, string State, DateTimeOffset? StartedUtc, DateTimeOffset? EndsUtc, DateTimeOffset? ServerNowUtc, int? RecheckAfterHours);
/// <summary>
/// Found is false when the service holds no trial for the queried ID.
/// </summary>
public sealed record TrialStatusAnswer(bool Found, string Arm, string State, DateTimeOffset? EndsUtc, DateTimeOffset? ServerNowUtc);
