/*
 * Drives LicenseService over the real settings file with canned HTTP answers. Each Restart()
 * reopens the stored settings, so tests check both the live status and what survives a fresh
 * start: failed activation, offline grace, an ended subscription and renewal, and deactivation.
 */
using System.Globalization;
using DravoLix.Core.Licensing;
using DravoLix.Core.Licensing.Impl;
using DravoLix.Core.Platform;

namespace DravoLix.Tests.Licensing;

public sealed class LicenseServiceTests : LicensingTestBase
{
    /// <summary>
    /// A fresh service must be initialized before its status can be read.
    /// </summary>
    private LicenseService Started(ISettingsStore settings)
    {
        var license = new LicenseService(settings, Telemetry, Http);
        license.Initialize();
        return license;
    }

    /// <summary>
    /// Stores a past instant in round-trip "O" format, the shape the service reads back.
    /// </summary>
    private static string DaysAgo(int days) => DateTime.UtcNow.AddDays(-days).ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// A 400 invalid_key answer is final. A 200 reply with only activated true, or an unreachable
    /// server (status 0), fails without being final.
    /// </summary>
    [Theory]
    [InlineData(400, """{"activated":false,"error":"invalid_key"}""", true)]
    [InlineData(200, """{"activated":true}""", false)]
    [InlineData(0, "", false)]
    public async Task AKeyTheServerDoesNotConfirmLeavesTheProgramFree(int status, string body, bool permanent)
    {
        Http.Answer(ActivateUrl, status, body);
        var license = Started(Restart());

        var attempt = await license.ActivateForClaimAsync("KEY-TYPED-BY-USER");

        Assert.False(attempt.Ok);
        Assert.Equal(permanent, attempt.Permanent);
        Assert.Equal(LicenseTier.Free, license.CurrentStatus.Tier);
        Assert.Null(license.LicenseKey);
        // A restart from disk still shows Free, so the failed key was never written.
        Assert.Equal(LicenseTier.Free, Started(Restart()).CurrentStatus.Tier);
    }

    /// <summary>
    /// Twenty days since the last validation keeps Pro with a banner, while 46 days turns it off.
    /// </summary>
    [Theory]
    [InlineData(20, LicenseGraceDecision.ProOnWithBanner, LicenseTier.Pro)]
    [InlineData(46, LicenseGraceDecision.ProOff, LicenseTier.Free)]
    public async Task AnUnreachableServerKeepsProOnlyInsideTheGraceWindow(int daysSinceValidated, LicenseGraceDecision expected, LicenseTier tier)
    {
        Http.Answer(ActivateUrl, 200, Accepted);
        Assert.True((await Started(Restart()).ActivateAsync("KEY-FROM-SERVER")).Ok);
        // Backdating the stored timestamp simulates the elapsed days. The validate URL has no
        // answer, so the server is unreachable.
        Restart().SetString("LastValidatedUtc", DaysAgo(daysSinceValidated));

        var restarted = Started(Restart());
        Assert.Equal(expected, await restarted.RevalidateAtStartupAsync());

        Assert.Equal(tier, restarted.CurrentStatus.Tier);
        Assert.Equal(tier == LicenseTier.Pro, restarted.CurrentStatus.NeedsStaleBanner);
        // FakeTelemetry stores the anonymous properties' text, hence "{ reason = network }".
        Assert.Contains(Telemetry.Events, e => e.StartsWith("license_validate_failed { reason = network }"));
        // The grace decision is persisted and holds after another restart.
        Assert.Equal(tier, Started(Restart()).CurrentStatus.Tier);
    }

    [Fact]
    public async Task AnExpiredSubscriptionEndsProKeepsTheKeyAndResumesOnRenewal()
    {
        Http.Answer(ActivateUrl, 200, """{"activated":true,"instance_id":"inst-1","plan":"annual"}""");
        Assert.True((await Started(Restart()).ActivateAsync("KEY-FROM-SERVER")).Ok);
        Restart().SetString("LastValidatedUtc", DaysAgo(2));
        // A 403 expired answer ends Pro but, as checked below, keeps the stored key.
        Http.Answer(LicenseApiClient.ValidateUrl, 403, """{"valid":false,"reason":"expired"}""");

        var lapsed = Started(Restart());
        Assert.Equal(LicenseGraceDecision.ProOff, await lapsed.RevalidateAtStartupAsync());
        Assert.True(lapsed.CurrentStatus.SubscriptionEnded);
        Assert.Equal(LicenseTier.Free, lapsed.CurrentStatus.Tier);
        Assert.Equal("KEY-FROM-SERVER", Restart().GetString("LicenseKey"));

        // The next day's check finds the renewal.
        Restart().SetString("LastEndedCheckUtc", DaysAgo(1));
        // The rechecked key validates again with a 200 answer.
        Http.Answer(LicenseApiClient.ValidateUrl, 200, """{"valid":true,"plan":"annual"}""");
        var renewed = Started(Restart());
        // The ended flag stays set until revalidation actually runs.
        Assert.True(renewed.CurrentStatus.SubscriptionEnded);
        Assert.Equal(LicenseGraceDecision.ProOn, await renewed.RevalidateAtStartupAsync());
        Assert.Equal(LicenseTier.Pro, renewed.CurrentStatus.Tier);
        Assert.False(renewed.CurrentStatus.SubscriptionEnded);
    }

    [Theory]
    [InlineData(0, "", false, LicenseTier.Pro)]
    [InlineData(200, """{"deactivated":true}""", true, LicenseTier.Free)]
    public async Task DeactivatingClearsTheLicenceOnlyWhenTheServerAnswered(int status, string body, bool ok, LicenseTier tier)
    {
        Http.Answer(ActivateUrl, 200, Accepted);
        Assert.True((await Started(Restart()).ActivateAsync("KEY-FROM-SERVER")).Ok);
        // Status 0 means the server never answered the deactivate request.
        Http.Answer("https://license-api.example/license/deactivate", status, body);

        var license = Started(Restart());
        Assert.Equal(ok, (await license.DeactivateAsync()).Ok);

        // Pro survives a restart when the server never answered, and is cleared only when it
        // confirmed.
        Assert.Equal(tier, Started(Restart()).CurrentStatus.Tier);
    }
}
