/*
 * Covers the purchase flow: ClaimPoller polls a claim endpoint for a bought key and activates it
 * through LicenseService, while PlansClient fetches the plan list. A new poller is built on
 * settings reopened from disk, so a pending claim or held key set by one poller is picked up by
 * the next, as after a restart. Time comes from FakeClock, and poller telemetry goes to _events.
 */
using DravoLix.Core.Licensing;
using DravoLix.Core.Licensing.Impl;
using DravoLix.Core.Licensing.Purchase;

namespace DravoLix.Tests.Licensing;

public sealed class PurchaseTests : LicensingTestBase
{
    /// <summary>
    /// A ready claim answer carrying the key the poller should activate.
    /// </summary>
    private const string Ready = """{"ready":true,"licenseKey":"KEY-FROM-SERVER","plan":"annual"}""";
    private const string PlansUrl = "https://vendor.example/dravolix/plans.json";
    private const string Plans = """{"schema":1,"plans":[{"id":"annual","name":"Annual","price":"48.00","currency":"USD","unit":"/yr","renews":true}]}""";

    private readonly FakeClock _clock = new(Start);
    private readonly List<string> _events = new();
    /// <summary>
    /// Replaced by each NewPoller call, so asserts read the service of the latest poller.
    /// </summary>
    private LicenseService _license = null!;

    private ClaimPoller NewPoller()
    {
        var settings = Restart();
        _license = new LicenseService(settings, Telemetry, Http);
        _license.Initialize();
        return new ClaimPoller(settings, new ClaimClient(Http), _license, _clock, telemetry: (name, args) => _events.Add(name + " " + args));
    }

    [Fact]
    public async Task AClaimPastItsLifetimeTimesOutAndFallsBack()
    {
        var poller = NewPoller();
        poller.BeginPurchase();
        // Advancing by the full lifetime expires the claim before any poll, so the endpoint is
        // never called.
        _clock.Advance(ClaimPoller.ClaimLifetime);

        Assert.Equal(ClaimPollOutcome.Expired, await poller.PollWhileOpenAsync(CancellationToken.None));
        Assert.Null(poller.PendingClaim);
        Assert.Equal(new[] { "license_claim_fallback { reason = expired }" }, _events);
        Assert.Empty(Http.Calls);
    }

    [Fact]
    public async Task AClosedWindowFallsBackAndALaterPollStillActivates()
    {
        Http.Answer(ClaimClient.ClaimUrl, 200, """{"ready":false}""");
        var poller = NewPoller();
        poller.BeginPurchase();
        Assert.Equal(ClaimPollOutcome.Waiting, await poller.CheckOnceAsync());

        // Closing the window logs a fallback but keeps the claim pending for later polls.
        poller.NoteWindowClosed();
        Assert.Contains("license_claim_fallback { reason = window_closed }", _events);
        Assert.NotNull(poller.PendingClaim);

        Http.Answer(ClaimClient.ClaimUrl, 200, Ready);
        Http.Answer(ActivateUrl, 200, Accepted);
        // A poller built from the saved settings finds the pending claim, collects the key and
        // activates Pro.
        Assert.Equal(ClaimPollOutcome.Activated, await NewPoller().CheckOnceAsync());
        Assert.Equal(LicenseTier.Pro, _license.CurrentStatus.Tier);
    }

    [Theory]
    [InlineData(0, "", ClaimPollOutcome.KeyHeld)]
    [InlineData(400, """{"activated":false,"error":"invalid_key"}""", ClaimPollOutcome.Rejected)]
    public async Task ACollectedKeyTheServerDoesNotActivateIsHeldOnlyWhileARetryCanHelp(int status, string body, ClaimPollOutcome expected)
    {
        Http.Answer(ClaimClient.ClaimUrl, 200, Ready);
        Http.Answer(ActivateUrl, status, body);
        var poller = NewPoller();
        poller.BeginPurchase();

        // An unreachable activation keeps the collected key for a retry, while an invalid_key
        // answer drops it. The claim is cleared either way.
        Assert.Equal(expected, await poller.CheckOnceAsync());
        Assert.Equal(LicenseTier.Free, _license.CurrentStatus.Tier);
        Assert.Null(poller.PendingClaim);
        Assert.Equal(expected == ClaimPollOutcome.KeyHeld ? "KEY-FROM-SERVER" : null, poller.HeldKey);

        // The next poll only retries the held key; the claim endpoint is not asked again.
        Http.Answer(ActivateUrl, 200, Accepted);
        // A new poller retries only the held key. After a rejection there is nothing left, so it
        // reports NoClaim.
        var next = await NewPoller().CheckOnceAsync();
        Assert.Equal(expected == ClaimPollOutcome.KeyHeld ? ClaimPollOutcome.Activated : ClaimPollOutcome.NoClaim, next);
        // Across both pollers the claim endpoint was asked exactly once.
        Assert.Single(Http.Calls, ClaimClient.ClaimUrl);
    }

    [Theory]
    [InlineData(0, "")]
    [InlineData(200, """{"schema":2,"plans":[]}""")]
    public async Task AFailedPlansDownloadFallsBackToTheLastGoodCopyThenToNone(int status, string body)
    {
        Http.Answer(PlansUrl, 200, Plans);
        // A successful download is cached in the store for later fallback.
        Assert.Equal(PlansSource.Network, (await new PlansClient(Http, Restart()).LoadAsync()).Source);

        Http.Answer(PlansUrl, status, body);
        // A network failure or an unknown schema version falls back to the cached copy.
        var cached = await new PlansClient(Http, Restart()).LoadAsync();
        Assert.Equal(PlansSource.Cache, cached.Source);
        // Row text is built from name, price, currency symbol and unit: "Annual: $48.00/yr".
        Assert.Equal("Annual: $48.00/yr", cached.Document.Plans.Single().RowText);

        // Without a settings store there is no cache, so a failed download gives no document.
        var none = await new PlansClient(Http).LoadAsync();
        Assert.Equal(PlansSource.None, none.Source);
        Assert.Null(none.Document);
    }
}
