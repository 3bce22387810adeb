/*
 * Tests the trial service against a faked HTTP check and a scripted clock. The trial starts from
 * the server's answer, counts down as the clock moves, ends, and passes its state into the license
 * status. StartedTrialAsync builds both services on the same settings, so the license reads the
 * trial it was handed.
 */
using DravoLix.Core.Licensing;
using DravoLix.Core.Licensing.Impl;
using DravoLix.Core.Licensing.Trial;

namespace DravoLix.Tests.Licensing;

public sealed class TrialServiceTests : LicensingTestBase
{
    /// <summary>
    /// 96 hours after Start, so a fresh trial reports 4 days left.
    /// </summary>
    private static readonly DateTimeOffset Ends = Start.AddHours(96);

    private readonly FakeClock _clock = new(Start);
    private readonly List<string> _events = new();

    /// <summary>
    /// Default server answer: an active trial whose server time equals Start. A test that answers
    /// the same URL again before StartedTrialAsync replaces it.
    /// </summary>
    public TrialServiceTests()
        => Http.Answer(TrialClient.CheckUrl, 200,
            $$"""{"ok":true,"arm":"trial","state":"active","startedUtc":"{{Start:O}}","endsUtc":"{{Ends:O}}","serverNowUtc":"{{Start:O}}"}""");

    private async Task<(TrialService Trial, LicenseService License)> StartedTrialAsync()
    {
        var settings = Restart();
        var trial = new TrialService(settings, new TrialClient(Http), _clock, track: (name, _) => _events.Add(name));
        var license = new LicenseService(settings, Telemetry, Http, trial: trial);
        license.Initialize();
        // The check runs after the license is initialized, and the asserts read the license status
        // afterwards. So later Tick calls show up there with no second Initialize.
        await trial.CheckAsync();
        return (trial, license);
    }

    [Fact]
    public async Task ATrialStartsCountsDownAndEnds()
    {
        var (trial, license) = await StartedTrialAsync();

        Assert.Equal(4, trial.Current.DaysLeft);
        Assert.True(license.CurrentStatus.TrialActive);
        Assert.True(license.CurrentStatus.HasRecurringPro());
        Assert.Equal(LicenseTier.Free, license.CurrentStatus.Tier);

        _clock.Advance(TimeSpan.FromHours(50));
        trial.Tick();
        // 50 hours in leaves 46 hours, which reports 2 days.
        Assert.Equal(2, trial.Current.DaysLeft);

        // 96 hours in total reaches Ends, so this tick ends the trial.
        _clock.Advance(TimeSpan.FromHours(46));
        trial.Tick();
        Assert.Equal(TrialState.Ended, trial.Current.State);
        Assert.False(license.CurrentStatus.HasRecurringPro());
        Assert.Equal(new[] { "license_trial_started", "license_trial_ended" }, _events);

        // Restarted with the wall clock set back into the trial: it stays ended and is not asked for again.
        _clock.SetWallClock(Start.AddHours(1));
        // No track callback, so _events holds only the first service's two events.
        var restarted = new TrialService(Restart(), new TrialClient(Http), _clock);
        restarted.Initialize();
        await restarted.CheckAsync();
        Assert.Equal(TrialState.Ended, restarted.Current.State);
        // One check call across both services: once ended, the restarted service does not ask the
        // server again.
        Assert.Single(Http.Calls, TrialClient.CheckUrl);
    }

    [Fact]
    public async Task AClockSetBackClosesTheGateWithoutLengtheningTheTrial()
    {
        var (trial, license) = await StartedTrialAsync();
        _clock.Advance(TimeSpan.FromHours(50));
        trial.Tick();

        _clock.SetWallClock(Start.AddHours(2));
        Assert.True(trial.Current.ClockSuspect);
        Assert.False(license.CurrentStatus.TrialActive);
        // The effective time stays at the last time reached, 50 hours in, so setting the clock
        // back gives no trial time back.
        Assert.Equal(Start.AddHours(50), trial.Current.EffectiveNowUtc);
    }

    [Fact]
    public async Task NoAnswerFromTheTrialServerGrantsNothing()
    {
        // Status 0 with an empty body is the no-answer case; it overrides the default answer
        // before the services exist.
        Http.Answer(TrialClient.CheckUrl, 0, "");
        var (trial, license) = await StartedTrialAsync();

        Assert.Equal(TrialState.Pending, trial.Current.State);
        Assert.False(license.CurrentStatus.HasRecurringPro());
    }
}
