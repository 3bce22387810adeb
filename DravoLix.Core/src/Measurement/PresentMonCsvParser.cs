using System.Globalization;

namespace DravoLix.Core.Measurement;

/// <summary>
/// Reads a PresentMon CSV into a <see cref="FrameCaptureSummary"/>. Columns are found by their
/// header name, so PresentMon 1.x and 2.x layouts both read; the capture's timeline is the running
/// sum of the frame times.
/// </summary>
public static class PresentMonCsvParser
{
    /// <summary>Length of one window of <see cref="FrameCaptureSummary.WindowP99FrameTimeMs"/>.</summary>
    public const double WindowMs = 5000;

    private static readonly string[] FrameTimeColumns = { "MsBetweenPresents", "FrameTime", "MsBetweenAppStart" };
    private static readonly string[] GpuBusyColumns = { "MsGPUBusy", "GPUBusy", "MsGPUActive" };
    private static readonly string[] CpuBusyColumns = { "MsCPUBusy", "CPUBusy" };
    private const string PresentModeColumn = "PresentMode";

    /// <summary>Parses the whole CSV text; a file without a frame-time column or frames gives an unavailable summary.</summary>
    public static FrameCaptureSummary Parse(string csv)
    {
        var lines = csv.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length == 0)
        {
            return FrameCaptureSummary.Unavailable("presentmon_empty_output");
        }

        var header = lines[0].Split(',').Select(h => h.Trim()).ToList();
        int frameTimeIndex = IndexOf(header, FrameTimeColumns);
        if (frameTimeIndex < 0)
        {
            return FrameCaptureSummary.Unavailable("presentmon_unknown_format");
        }

        int gpuIndex = IndexOf(header, GpuBusyColumns);
        int cpuIndex = IndexOf(header, CpuBusyColumns);
        int modeIndex = header.IndexOf(PresentModeColumn);

        var frameTimes = new List<double>();
        var gpuBusy = new List<double>();
        var cpuBusy = new List<double>();
        var modeCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (string line in lines.Skip(1))
        {
            var cells = line.Split(',');
            // A row whose frame time is missing or not a positive number is not a frame.
            if (!TryRead(cells, frameTimeIndex, out double frameTime) || frameTime <= 0)
            {
                continue;
            }

            frameTimes.Add(frameTime);
            if (TryRead(cells, gpuIndex, out double gpu))
            {
                gpuBusy.Add(gpu);
            }

            if (TryRead(cells, cpuIndex, out double cpu))
            {
                cpuBusy.Add(cpu);
            }

            if (modeIndex >= 0 && modeIndex < cells.Length && cells[modeIndex].Trim() is { Length: > 0 } mode)
            {
                modeCounts[mode] = modeCounts.GetValueOrDefault(mode) + 1;
            }
        }

        if (frameTimes.Count == 0)
        {
            return FrameCaptureSummary.Unavailable("presentmon_no_frames");
        }

        double totalMs = frameTimes.Sum();
        double p99 = Percentile99(frameTimes);
        return new FrameCaptureSummary(
            Frames: frameTimes.Count,
            DurationSeconds: totalMs / 1000,
            AverageFps: frameTimes.Count / (totalMs / 1000),
            OnePercentLowFps: 1000 / p99,
            P99FrameTimeMs: p99,
            WindowP99FrameTimeMs: Buckets(frameTimes, WindowMs).Select(Percentile99).ToArray(),
            PresentMode: modeCounts.Count > 0 ? modeCounts.MaxBy(kv => kv.Value).Key : string.Empty,
            PresentModeChanged: modeCounts.Count > 1,
            UnavailableReason: null,
            AverageGpuBusyMs: gpuBusy.Count > 0 ? gpuBusy.Average() : null,
            AverageCpuBusyMs: cpuBusy.Count > 0 ? cpuBusy.Average() : null,
            FpsPerSecond: Buckets(frameTimes, 1000).Select(b => (double)b.Count).ToArray());
    }

    private static int IndexOf(List<string> header, string[] names)
    {
        foreach (string name in names)
        {
            int index = header.IndexOf(name);
            if (index >= 0)
            {
                return index;
            }
        }

        return -1;
    }

    private static bool TryRead(string[] cells, int index, out double value)
    {
        value = 0;
        return index >= 0 && index < cells.Length
            && double.TryParse(cells[index].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            && double.IsFinite(value);
    }

    /// <summary>
    /// Splits the frames into complete buckets of <paramref name="lengthMs"/>, each frame going to
    /// the bucket its end falls in; the unfinished bucket at the end is dropped.
    /// </summary>
    private static List<List<double>> Buckets(List<double> frameTimes, double lengthMs)
    {
        int complete = (int)Math.Floor(frameTimes.Sum() / lengthMs);
        var buckets = Enumerable.Range(0, complete).Select(_ => new List<double>()).ToList();
        double end = 0;
        foreach (double frameTime in frameTimes)
        {
            end += frameTime;
            int index = (int)Math.Floor(end / lengthMs);
            if (index < complete)
            {
                buckets[index].Add(frameTime);
            }
        }

        return buckets;
    }

    /// <summary>Nearest-rank 99th percentile; NaN for an empty list.</summary>
    private static double Percentile99(List<double> values)
    {
        if (values.Count == 0)
        {
            return double.NaN;
        }

        var sorted = values.OrderBy(v => v).ToList();
        return sorted[(int)Math.Ceiling(0.99 * sorted.Count) - 1];
    }
}
