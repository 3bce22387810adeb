namespace DravoLix.Modules.Monitor.LatencyBenchmark
{
    /// <summary>
    /// Statistics over the sleep overshoots the <see cref="LatencyBenchmark"/> holds, in
    /// microseconds.
    /// </summary>
    /// <param name="MeanOvershootUs">Mean overshoot past the target sleep.</param>
    /// <param name="StdDevUs">Population standard deviation of the overshoots.</param>
    /// <param name="MinOvershootUs">Smallest overshoot.</param>
    /// <param name="MaxOvershootUs">Largest overshoot.</param>
    /// <param name="InterruptHz">Rate the sleeps actually completed at (target plus mean overshoot).</param>
    /// <param name="SampleCount">Number of sleeps measured.</param>
    /// <param name="TargetSleepMs">The target sleep of the run.</param>
    public sealed record LatencyBenchmarkStats(
        double MeanOvershootUs,
        double StdDevUs,
        double MinOvershootUs,
        double MaxOvershootUs,
        double InterruptHz,
        int SampleCount,
        double TargetSleepMs)
    {
        /// <summary>No samples yet.</summary>
        public static LatencyBenchmarkStats Empty { get; } = new(0, 0, 0, 0, 0, 0, 0);

        public bool HasData => SampleCount > 0;
    }
}
