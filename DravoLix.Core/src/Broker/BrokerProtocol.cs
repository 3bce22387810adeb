using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DravoLix.Core.Broker;

/// <summary>
/// Reply payload returned by the service after dispatching a command. Uses init-only accessors
/// combined with a parameterless constructor so new fields can be added without
/// requiring constructor changes.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record BrokerReply
{
    /// <summary>
    /// V defaults to 1 and Id to empty when the reply omits them, because initializers run before
    /// the deserializer assigns properties.
    /// </summary>
    public int V { get; init; } = 1;
    public string Id { get; init; } = string.Empty;
    public bool Ok { get; init; }
    public string? Error { get; init; }

    // Populated by the version query.
    public string? ServiceVersion { get; init; }
    public int? Protocol { get; init; }

    // Populated on atomic apply replies.
    public string? TransactionId { get; init; }
    /// <summary>
    /// Nullable flags keep an absent field (null) apart from an explicit false, so replies to other
    /// commands carry no outcome.
    /// </summary>
    public bool? Committed { get; init; }
    public bool? Success { get; init; }
    public string? FailureReason { get; init; }
    public string? FailedTweakId { get; init; }

    // Populated by current_transaction.
    public BrokerTransactionSummary[]? Transactions { get; init; }

    // Populated by batch apply replies.
    public string? Route { get; init; }

    // Populated by apply_gpu_profile to report the selected strategy.
    public string? Strategy { get; init; }
    public bool? Accepted { get; init; }

    // Populated by last_automation_run.
    public string? Tier { get; init; }
    public string? TrialId { get; init; }
    public DateTimeOffset? LastRunUtc { get; init; }
    public BrokerDriftEntry[]? Drifted { get; init; }

    // Populated by read_watchdog_events.
    public BrokerWatchdogEvent[]? Recent { get; init; }

    public bool? RateLimited { get; init; }

    // Populated by run_calibration_trial.
    public int? Frames { get; init; }
    public double? DurationSeconds { get; init; }
    public double? AverageFps { get; init; }
    public double? OnePercentLowFps { get; init; }
    public double? P99FrameTimeMs { get; init; }
    /// <summary>
    /// Windowed values arrive as arrays that may be null or empty; readers should check before
    /// indexing.
    /// </summary>
    public double[]? WindowP99FrameTimeMs { get; init; }
    public string? PresentMode { get; init; }
    public bool? PresentModeChanged { get; init; }
    public string? CaptureUnavailableReason { get; init; }
    public double? AverageGpuBusyMs { get; init; }
    public double? AverageCpuBusyMs { get; init; }
    public double[]? FpsPerSecond { get; init; }

    // Populated by the update scheduling command.
    public string? UpdateVersion { get; init; }
}

/// <summary>
/// Positional records bind through their constructor; a missing field becomes null or default
/// rather than failing the read.
/// </summary>
public sealed record BrokerTransactionSummary(
    string Id,
    DateTimeOffset StartedAtUtc,
    string[] TweakIds,
    bool Committed);

/// <summary>
/// ReappliedUtc can be null for a drifted entry.
/// </summary>
public sealed record BrokerDriftEntry(
    string TweakId,
    DateTimeOffset? ReappliedUtc);
