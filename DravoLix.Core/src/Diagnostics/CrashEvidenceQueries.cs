namespace DravoLix.Core.Diagnostics;

/// <summary>
/// The six XPath queries, one per diagnostic rule. Each matches events created within the
/// last 7 days, relative to the time the query runs.
/// </summary>
public static class CrashEvidenceQueries
{
    /// <summary>Seven days, in milliseconds — the lookback window used by every query.</summary>
    public const long LookbackWindowMs = 7L * 24 * 60 * 60 * 1000;

    /// <summary>The maximum number of events read per query.</summary>
    public const int MaxEventsPerQuery = 200;

    /// <summary>
    /// XPath queries for the diagnostic rules, keyed by a stable rule identifier so the
    /// correlation logic in <see cref="CrashDiagnoser"/> can look results up by name rather
    /// than by position.
    /// </summary>
    public static IReadOnlyList<Query> All { get; } = new[]
    {
        new Query(
            Keys.GpuReset,
            Log: "System",
            XPath: $"*[System[Provider[@Name='Display'] and (EventID=4101) and TimeCreated[timediff(@SystemTime) <= {LookbackWindowMs}]]]"),

        new Query(
            Keys.Whea,
            Log: "System",
            XPath: $"*[System[Provider[@Name='Microsoft-Windows-WHEA-Logger'] and (EventID=17 or EventID=18 or EventID=19 or EventID=47) and TimeCreated[timediff(@SystemTime) <= {LookbackWindowMs}]]]"),

        new Query(
            Keys.KernelPower,
            Log: "System",
            XPath: $"*[System[Provider[@Name='Microsoft-Windows-Kernel-Power'] and (EventID=41) and TimeCreated[timediff(@SystemTime) <= {LookbackWindowMs}]]]"),

        new Query(
            Keys.Bugcheck,
            Log: "System",
            XPath: $"*[System[Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'] and (EventID=1001) and TimeCreated[timediff(@SystemTime) <= {LookbackWindowMs}]]]"),

        new Query(
            Keys.AppCrash,
            Log: "Application",
            XPath: $"*[System[Provider[@Name='Application Error'] and (EventID=1000) and TimeCreated[timediff(@SystemTime) <= {LookbackWindowMs}]]]"),

        new Query(
            Keys.AppHang,
            Log: "Application",
            XPath: $"*[System[Provider[@Name='Application Hang'] and (EventID=1002) and TimeCreated[timediff(@SystemTime) <= {LookbackWindowMs}]]]"),
    };

    /// <summary>Stable identifiers for each query in <see cref="All"/>.</summary>
    public static class Keys
    {
        /// <summary>
        /// Any dictionary passed to Diagnose must use these exact strings. A key spelled
        /// differently is read as no evidence for that rule.
        /// </summary>
        public const string GpuReset = "gpu_reset";
        /// <summary>
        /// One query returns WHEA IDs 17, 18, 19 and 47 together; CrashDiagnoser splits them by
        /// EventId.
        /// </summary>
        public const string Whea = "whea";
        /// <summary>
        /// Kernel-Power 41 events; the diagnoser discards any within five minutes of a bugcheck.
        /// </summary>
        public const string KernelPower = "kernel_power";
        /// <summary>
        /// The bugcheck code is not read from a fixed property; the diagnoser takes the first
        /// 0x-prefixed hex token found.
        /// </summary>
        public const string Bugcheck = "bugcheck";
        /// <summary>
        /// Application Error 1000 records; the diagnoser reads property indices 0, 3 and 6 and
        /// needs at least seven properties.
        /// </summary>
        public const string AppCrash = "app_crash";
        /// <summary>
        /// Application Hang 1002 records; only property 0 is read.
        /// </summary>
        public const string AppHang = "app_hang";
    }

    /// <param name="Key">The stable identifier in <see cref="Keys"/>.</param>
    /// <param name="Log">The event log channel this query targets (<c>System</c> or <c>Application</c>).</param>
    /// <param name="XPath">The XPath filter, including the provider, event IDs and the lookback window.</param>
    public sealed record Query(string Key, string Log, string XPath);
}
