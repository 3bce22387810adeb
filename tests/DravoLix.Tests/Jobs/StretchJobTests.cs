/*
 * Runs the stretched-resolution job against a fake display offering 1920x1080 and 1280x960, on
 * real display, scaling and custom-resolution services. The job applies the requested mode, pauses
 * for a keep or revert decision, and an AutoRevertGuard backed by a fake scheduler restores the
 * old mode on revert or timeout. A kept mode can then be undone back to native.
 */
using DravoLix.Core.Jobs;
using DravoLix.Core.Platform;
using DravoLix.Core.Stretch;
using DravoLix.Core.Stretch.Support;
using DravoLix.Tests.Stretch;
using DravoLix.Tests.Fakes;

namespace DravoLix.Tests.Jobs;

public sealed class StretchJobTests
{
    /// <summary>
    /// Reports the process as already elevated, so the job never asks for a relaunch. A relaunch
    /// call would throw.
    /// </summary>
    private sealed class ElevatedPrompt : IElevationPrompt
    {
        public bool IsElevated => true;
        public RelaunchResult RestartElevated(string source) => throw new NotSupportedException();
    }

    [Theory]
    [InlineData("keep", JobOutcome.Succeeded, 1280)]
    [InlineData("revert", JobOutcome.Failed, 1920)]
    [InlineData(null, JobOutcome.Failed, 1920)]   // not confirmed within the guard's time
    public async Task Stretch_applies_a_listed_mode_and_keeps_or_reverts_it(string? decision, JobOutcome expected, int finalWidth)
    {
        var api = new FakeDisplayApi
        {
            Modes = { new(1920, 1080, 32, 60), new(1280, 960, 32, 60) },
            Current = new(1920, 1080, 32, 60),
            Preferred = new PreferredDisplayMode(1920, 1080, DisplayConnection.DisplayPort),
        };
        var log = new NullLog();
        var display = new DisplayService(api, log);
        // The service must read the fake API's modes before the job uses it.
        display.Initialize();
        var nv = new NvScalingService(new UnavailableNvApi());
        var coordinator = new CustomResolutionCoordinator(display, nv,
            new EdidOverrideService(new FakeEdidRegistry(), log), new NvCustomDisplayService(new NoNvidiaAdapter(), log), log);
        // The test fires the guard's timer with Elapse instead of waiting for real time.
        var scheduler = new FakeScheduler();
        var job = new StretchedResolutionJob(display, coordinator, new ScalingService(new FakeGpuProbe(), new FakeScalingRegistry()),
            nv, new AutoRevertGuard(scheduler), new StretchTierPolicy(), new FakeLicense(), new ElevatedPrompt(),
            new MemoryProfiles(), new RecordingTelemetry());
        var runner = new JobRunner(new IJob[] { job }, new RecordingTelemetry());

        // Applied, then waiting for keep or revert.
        Assert.Null(await runner.StartAsync(new JobRequest(JobKind.Stretch, null, JobSource.Picker),
            new Dictionary<string, string> { ["stretch.width"] = "1280", ["stretch.height"] = "960" }));
        // After StartAsync the requested mode is already live while the job waits for a decision.
        Assert.Equal(1280, api.Current.Width);
        // Firing the guard's timer before any answer stands in for the user never confirming.
        if (decision is null)
            scheduler.Elapse();

        // Continuing with no answers after the timeout ends in a failure, with the native width
        // restored.
        var outcome = await runner.ContinueAsync(decision is null ? null : new Dictionary<string, string> { ["stretch.decision"] = decision });

        Assert.Equal(expected, outcome);
        Assert.Equal(finalWidth, api.Current.Width);
        if (expected == JobOutcome.Succeeded)
        {
            // Undoing a kept mode returns the display to 1920 wide.
            Assert.Equal(JobOutcome.Undone, await runner.UndoAsync());
            Assert.Equal(1920, api.Current.Width);
        }
    }
}
