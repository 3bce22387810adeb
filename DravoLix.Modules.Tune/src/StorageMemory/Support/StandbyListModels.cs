namespace DravoLix.Modules.Tune.Tweaks.StorageMemory.Support;

using System;

/// <summary>
/// The outcome of one attempt to clear the standby list: whether it succeeded, and a
/// human-readable statement of what happened.
/// </summary>
/// <param name="Success">True only if a purge was actually performed.</param>
/// <param name="Detail">A statement of the outcome, safe to log verbatim.</param>
public sealed record StandbyListClearResult(bool Success, string Detail)
{
    /// <summary>A result for a purge that was not performed.</summary>
    public static StandbyListClearResult Failed(string detail) => new(false, detail);

    /// <summary>A result for a purge that was performed.</summary>
    public static StandbyListClearResult Succeeded(string detail) => new(true, detail);
}

/// <summary>
/// Physical-memory accounting taken at one instant - the minimum
/// <see cref="StandbyListPolicy.Evaluate"/> needs, and nothing more, so the policy can be
/// exercised with literal numbers instead of a live machine or a mocked WMI/CIM facade.
/// Every field is null rather than 0 where the source could not be read or does not apply:
/// "0 bytes free" and "free memory is unknown" are different statements, and only the first
/// should ever open the gate to a clear.
/// </summary>
/// <param name="TotalBytes">Installed physical memory as reported by the OS. Informational here -
/// the policy's own numbers are its two thresholds - but kept so callers can log what they
/// sampled against, and so a future policy change does not need a new signature.</param>
/// <param name="AvailableBytes">Current free physical memory, or null if it could not be read.</param>
/// <param name="StandbyBytes">Current standby-cache page list size, or null if it could not be read.</param>
/// <param name="ReadAtUtc">When this sample was taken; carried through to any logged decision so a
/// triggered purge is dated, not just "some time recently".</param>
public sealed record MemoryPressureSample(
    ulong? TotalBytes,
    ulong? AvailableBytes,
    ulong? StandbyBytes,
    DateTimeOffset ReadAtUtc);

/// <summary>What the monitor should do at one sample - decided, but not yet acted on.</summary>
public enum StandbyListAction
{
    /// <summary>Do nothing: free memory is not under pressure, the standby list is not worth
    /// clearing, or the inputs needed to decide responsibly were not available.</summary>
    NoAction = 0,

    /// <summary>Request a standby-list purge for this pass if - and only if - the caller's
    /// gaming-process gate allows it at the same moment. The policy decides "would a purge
    /// help"; the gate decides "is now a moment a purge is safe", independently.</summary>
    Clear = 1,
}

/// <summary>Why <see cref="StandbyListPolicy.Evaluate"/> chose its action, so an operator can
/// tell a quiet desktop from a broken sampler, and a working monitor from "no clear was due".</summary>
public enum StandbyListReason
{
    /// <summary>Both thresholds were met: free memory was under policy AND the standby list was
    /// over policy - i.e. there IS redundant standby cache worth reclaiming.</summary>
    ThresholdsMet = 0,

    /// <summary>Free memory is at or above the configured floor - nothing needs reclaiming.</summary>
    FreeMemoryAboveThreshold = 1,

    /// <summary>Free memory is under the floor, but the standby list itself is at or below the
    /// configured ceiling: free memory genuinely is low, but there's nothing redundant worth
    /// clearing. Clearing a near-empty standby list releases nothing - present so a
    /// "no clear happened" log line says WHICH half of the policy didn't hold.</summary>
    StandbyListBelowThreshold = 2,

    /// <summary>Available physical memory itself could not be read - the policy refuses to act
    /// on an unknown reading, since "low free memory" cannot be confirmed (or ruled out) from
    /// it at all.</summary>
    AvailableMemoryUnavailable = 3,

    /// <summary>Free memory is under the floor, but the standby-list size could not be read. A
    /// missing StandbyBytes is treated as "this half of the condition was NOT met" - never a
    /// free pass to clear on a guess.</summary>
    StandbyListSizeUnavailable = 4,
}

/// <summary>
/// One tick's verdict from <see cref="StandbyListPolicy.Evaluate"/> - what to do, plus a
/// human-readable statement suitable for logging or a UI status line without the caller
/// re-deriving the same threshold math to explain the decision to a user.
/// </summary>
/// <param name="Action">The decision itself.</param>
/// <param name="Reason">The structured cause behind <paramref name="Action"/>.</param>
/// <param name="Summary">A numeric, unit-tagged statement of the decision, safe to log verbatim.</param>
public sealed record StandbyListDecision(
    StandbyListAction Action,
    StandbyListReason Reason,
    string Summary);

/// <summary>
/// The pure threshold policy for a standby-list monitor: given a
/// <see cref="MemoryPressureSample"/>, decide - without touching WMI/CIM, a process handle, or
/// the clock - whether a purge would be warranted at this instant.
///
/// This isolates the policy from its inputs on purpose: it makes the policy unit-testable with
/// literal numbers - free memory below/above the floor, a standby list of any size - without a
/// real Windows machine in the room at all.
/// </summary>
public sealed record StandbyListPolicy
{
    /// <summary>The reference default: clear only below 1 GiB free, and only once the standby
    /// list is holding more than 1 GiB.</summary>
    public static StandbyListPolicy Default { get; } = new();

    /// <summary>Free physical memory, in megabytes, below which a purge is worth considering.</summary>
    public long FreeMemoryThresholdMb { get; init; } = 1024;

    /// <summary>Standby-list size, in megabytes, above which a purge is worth considering.</summary>
    public long StandbyListThresholdMb { get; init; } = 1024;

    /// <summary>How often a caller driving this policy is expected to re-sample, so a UI can show a
    /// countdown to the next check. The policy itself does not sleep or schedule - it only
    /// interprets one sample at a time.</summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>Checks that every threshold is usable by <see cref="Evaluate"/>. Non-throwing at
    /// construction (so the reference <see cref="Default"/> and a UI binding that hasn't
    /// validated yet both stay constructible) - the caller decides when to enforce it.</summary>
    public void Validate()
    {
        // A zero floor would make Clear unreachable, since no available-bytes reading is below 0.
        if (FreeMemoryThresholdMb <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(FreeMemoryThresholdMb),
                FreeMemoryThresholdMb,
                "Free-memory threshold must be greater than zero megabytes.");
        }

        // A zero ceiling would let any non-empty standby list qualify.
        if (StandbyListThresholdMb <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(StandbyListThresholdMb),
                StandbyListThresholdMb,
                "Standby-list threshold must be greater than zero megabytes.");
        }

        // Evaluate never reads PollInterval; this check is for callers that schedule their
        // sampling on it.
        if (PollInterval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(PollInterval),
                PollInterval,
                "Poll interval must be greater than zero.");
        }
    }

    /// <summary>Bytes in one megabyte (MB = bytes / (1024 * 1024)), stated once rather than
    /// hand-conjured at each comparison site.</summary>
    public const ulong BytesPerMegabyte = 1048576;

    /// <summary>
    /// Decides the action for one sample. Never throws on a real machine state - a missing input
    /// is itself a valid outcome, reported as <see cref="StandbyListAction.NoAction"/> with a
    /// specific <see cref="StandbyListReason"/> rather than an exception, since a monitor has to
    /// keep running through exactly these "sample incomplete" cases, not die on them.
    /// </summary>
    public StandbyListDecision Evaluate(MemoryPressureSample sample)
    {
        // A null sample is the one input that throws. Every incomplete reading inside a sample
        // returns NoAction instead.
        ArgumentNullException.ThrowIfNull(sample);

        // 1) Available memory itself - the sample everything else is measured against. Without
        // it, "is free memory under the floor" is not a question this policy can answer at all,
        // so it refuses on an unknown rather than guessing either way.
        if (sample.AvailableBytes is not { } availableBytes)
        {
            // This reason outranks all others. When available memory is unknown, the standby size
            // is not even looked at.
            return new StandbyListDecision(
                StandbyListAction.NoAction,
                StandbyListReason.AvailableMemoryUnavailable,
                "Available physical memory could not be read, so the standby list was left alone rather than cleared on a guess.");
        }

        // With the default 1024 MB this is 1024 * 1048576 = 1,073,741,824 bytes. The cast assumes
        // a positive threshold, which Validate checks but Evaluate does not call.
        ulong thresholdFreeBytes = unchecked((ulong)FreeMemoryThresholdMb) * BytesPerMegabyte;
        // Exactly at the floor counts as enough free memory; only strictly less goes on to the
        // standby check.
        if (availableBytes >= thresholdFreeBytes)
        {
            return new StandbyListDecision(
                StandbyListAction.NoAction,
                StandbyListReason.FreeMemoryAboveThreshold,
                $"{ToMb(availableBytes)} MB free is at or above the {FreeMemoryThresholdMb} MB floor - nothing needs reclaiming.");
        }

        // 2) Standby-list size - a sibling condition, not an alternative to the one above: a
        // purge only makes sense once BOTH are true ("free memory is low" AND "the standby list
        // is big enough that discarding it frees real space"). An unreadable list size is
        // treated as "this half of the condition was NOT met" - never a free pass to clear on an
        // unverified reading.
        if (sample.StandbyBytes is not { } standbyBytes)
        {
            // This is reached only with free memory under the floor. A null StandbyBytes while
            // memory is plentiful is therefore reported as FreeMemoryAboveThreshold, not as this
            // reason.
            return new StandbyListDecision(
                StandbyListAction.NoAction,
                StandbyListReason.StandbyListSizeUnavailable,
                $"{ToMb(availableBytes)} MB free is below the {FreeMemoryThresholdMb} MB floor, but the standby list size could not be read - the list was left alone rather than cleared on a guess.");
        }

        ulong thresholdStandbyBytes = unchecked((ulong)StandbyListThresholdMb) * BytesPerMegabyte;
        // Exactly at the ceiling is not enough; the list must hold strictly more. Both boundaries
        // therefore land on NoAction.
        if (standbyBytes <= thresholdStandbyBytes)
        {
            return new StandbyListDecision(
                StandbyListAction.NoAction,
                StandbyListReason.StandbyListBelowThreshold,
                $"{ToMb(availableBytes)} MB free is below the {FreeMemoryThresholdMb} MB floor, but the standby list is only " +
                $"{ToMb(standbyBytes)} MB (ceiling {StandbyListThresholdMb} MB) - clearing it would release too little to be worth it.");
        }

        // This is reached only when both readings exist, free memory is strictly under the floor,
        // and the standby list is strictly over the ceiling. Clear is only a verdict; nothing here
        // performs a purge.
        return new StandbyListDecision(
            StandbyListAction.Clear,
            StandbyListReason.ThresholdsMet,
            $"{ToMb(availableBytes)} MB free is below the {FreeMemoryThresholdMb} MB floor and the standby list is " +
            $"{ToMb(standbyBytes)} MB, above the {StandbyListThresholdMb} MB ceiling.");
    }

    /// <summary>
    /// Integer division truncates. 1,073,741,823 bytes shows as 1023 MB, and a standby list of
    /// 1,073,741,825 bytes passes the 1024 MB ceiling yet is logged as 1024 MB.
    /// </summary>
    private static ulong ToMb(ulong bytes) => bytes / BytesPerMegabyte;
}
