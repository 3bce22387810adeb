/*
 * Immutable records that carry broker results: a full report with enumerated modes, resolved
 * paths, frame captures, stretch probes, drift and watchdog state, and smaller results for
 * profiles, EDID data, stretch writes and watchdog runs. Only FrameCaptureAttempt adds members,
 * two factories that set its busy flag.
 */
namespace DravoLix.Core.Broker;

using DravoLix.Core.Drift;
using DravoLix.Core.Measurement;
using DravoLix.Core.Resolution;
using DravoLix.Core.State;
using DravoLix.Core.Watchdog;

public sealed record BrokerReport(
    IReadOnlyList<EnumerationEntry> Resolutions,
    IReadOnlyList<EnumerationEntry> HdrModes,
    IReadOnlyList<ResolvedPathResult> Paths,
    IReadOnlyList<FrameCaptureAttempt> FrameCaptures,
    IReadOnlyList<StretchProbe> StretchProbes,
    WarmboxDrift Warmbox,
    WatchdogStateShape Watchdog);

public sealed record BrokerProfileEntry(string Path, bool Exists, string? Sha256);

public sealed record BrokerEdidEntry(string DeviceName, string DeviceID, int WidthPx, int HeightPx, double Refresh, EdidSource Source, decimal? Diagonal = null, bool HasReadError = false);
public sealed record BrokerManagerEntry(string DeviceName, string DeviceID);

public sealed record BrokerStretchWriteResult(bool Success, string? Route, string? Strategy, string? Error);

public sealed record BrokerWatchdogPolicyResult(bool Accepted, string? Tier);
public sealed record BrokerWatchdogReport(
    DateTimeOffset? LastRunUtc,
    IReadOnlyList<BrokerDriftEntry> Drifted,
    IReadOnlyList<BrokerWatchdogEvent>? Recent = null);

public sealed record BrokerWatchdogRunNow(bool RateLimited, BrokerWatchdogReport Report);

public sealed record FrameCaptureAttempt(bool IsBusy, FrameCaptureSummary Summary)
{
    /// <summary>
    /// One shared instance whose Summary is null despite the non-nullable type, so callers must
    /// check IsBusy before reading Summary.
    /// </summary>
    public static FrameCaptureAttempt Busy { get; } = new FrameCaptureAttempt(true, null!);

    /// <summary>
    /// Always marks the attempt as not busy.
    /// </summary>
    public static FrameCaptureAttempt Done(FrameCaptureSummary summary) => new(false, summary);
}
