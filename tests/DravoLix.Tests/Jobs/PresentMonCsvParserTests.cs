/*
 * Builds a synthetic PresentMon CSV, feeds it to PresentMonCsvParser.Parse, and checks the
 * summary's frame counts, rates, percentiles, per-window and per-second figures and present-mode
 * handling. It also checks that output lacking a frame-time column, or holding no parsable frame
 * times, yields an unavailable summary with a specific reason.
 */
using System.Globalization;
using System.Text;
using DravoLix.Core.Measurement;

namespace DravoLix.Tests.Jobs;

public sealed class PresentMonCsvParserTests
{
    [Fact]
    public void Parses_a_capture_into_its_summary()
    {
        // 11 s of frames: 10 ms frames with every 50th at 40 ms; the last second switches mode.
        var csv = new StringBuilder("Application,ProcessID,PresentMode,MsBetweenPresents,MsGPUBusy\n");
        double elapsed = 0;
        int frames = 0;
        while (elapsed < 11_000)
        {
            // Every 50th frame is 40 ms, i.e. 2% of frames, so the 99th percentile frame time
            // lands on 40.
            double frameTime = (frames + 1) % 50 == 0 ? 40 : 10;
            string mode = elapsed < 10_000 ? "Hardware: Independent Flip" : "Composed: Flip";
            csv.Append(CultureInfo.InvariantCulture, $"game.exe,42,{mode},{frameTime},{frameTime / 2}\n");
            // The loop stops once elapsed reaches 11 000 ms, so the last frame may overshoot
            // slightly.
            elapsed += frameTime;
            frames++;
        }

        var summary = PresentMonCsvParser.Parse(csv.ToString());

        Assert.True(summary.IsAvailable);
        Assert.Equal(frames, summary.Frames);
        Assert.Equal(elapsed / 1000, summary.DurationSeconds, 6);
        Assert.Equal(frames / (elapsed / 1000), summary.AverageFps, 6);
        Assert.Equal(40, summary.P99FrameTimeMs);
        // The one-percent low is 1000 / 40 = 25 FPS, from the slowest frames.
        Assert.Equal(25, summary.OnePercentLowFps, 6);
        // The first two 5 s windows are complete and each contains 40 ms frames. The last second
        // makes no full window.
        Assert.Equal(new[] { 40d, 40d }, summary.WindowP99FrameTimeMs);   // two complete 5 s windows
        Assert.Equal(11, summary.FpsPerSecond!.Count);
        // The reported mode is the first ten seconds' mode, and the later switch is flagged
        // through PresentModeChanged.
        Assert.Equal("Hardware: Independent Flip", summary.PresentMode);
        Assert.True(summary.PresentModeChanged);
        // There is no CPU-busy column in the input, so that average stays null.
        Assert.Null(summary.AverageCpuBusyMs);
    }

    /// <summary>
    /// The first case has no MsBetweenPresents column at all. The second has the column, but no
    /// value in it parses as a number.
    /// </summary>
    [Theory]
    [InlineData("Application,ProcessID,TimeInSeconds\ngame.exe,1,0.5\n", "presentmon_unknown_format")]
    [InlineData("Application,MsBetweenPresents\ngame.exe,n/a\n", "presentmon_no_frames")]
    public void Output_without_frames_is_unavailable(string csv, string reason)
    {
        var summary = PresentMonCsvParser.Parse(csv);

        Assert.False(summary.IsAvailable);
        Assert.Equal(reason, summary.UnavailableReason);
    }
}
