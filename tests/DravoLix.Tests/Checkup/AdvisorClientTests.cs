using System.Net.Http;
using System.Text.Json;
using DravoLix.Core.Checkup;

namespace DravoLix.Tests.Checkup;

public sealed class AdvisorClientTests
{
    private const string Shared =
        """{"id":"abc","url":"https://reports.example/r/?id=abc","deleteToken":"tok","expiresAt":"2027-01-13T00:00:00Z"}""";

    [Theory]
    [InlineData(201, Shared, ReportShareStatus.Shared)]
    // A link to anywhere but the report site, or no delete token, is refused.
    [InlineData(201, """{"id":"abc","url":"https://elsewhere.example/abc","deleteToken":"tok","expiresAt":"2027-01-13T00:00:00Z"}""", ReportShareStatus.Unavailable)]
    [InlineData(201, """{"id":"abc","url":"https://reports.example/r/?id=abc","deleteToken":"","expiresAt":"2027-01-13T00:00:00Z"}""", ReportShareStatus.Unavailable)]
    [InlineData(429, "", ReportShareStatus.QuotaReached)]
    [InlineData(401, Shared, ReportShareStatus.Unavailable)]
    public async Task ShareReadsTheServersAnswer(int status, string body, ReportShareStatus expected)
    {
        var http = new FakeTransport(FakeTransport.Reply(status, body));

        var outcome = await new ReportShareClient(http).ShareAsync(ShareRequest());

        Assert.Equal(expected, outcome.Status);
        Assert.Equal(expected == ReportShareStatus.Shared, outcome.Response is not null);
        Assert.Equal("https://api.reports.example/report/share", http.Posts.Single().Url);
        Assert.Equal("anon-1", JsonDocument.Parse(http.Posts[0].Body).RootElement.GetProperty("anonId").GetString());
    }

    [Fact]
    public async Task ShareAndDeleteSurviveAnUnreachableServer()
    {
        var client = new ReportShareClient(new FakeTransport(
            new HttpRequestException("offline"), new TaskCanceledException(), FakeTransport.Reply(204), FakeTransport.Reply(404)));

        Assert.Same(ReportShareOutcome.Unavailable, await client.ShareAsync(ShareRequest()));
        Assert.False(await client.DeleteAsync("abc", "tok"));
        Assert.True(await client.DeleteAsync("abc", "tok"));
        Assert.False(await client.DeleteAsync("abc", "tok"));
    }

    [Fact]
    public async Task ChatReplyComesBackWithEmptyListsForWhatTheServerLeftOut()
    {
        var http = new FakeTransport(FakeTransport.Reply(200,
            """{"reply":"Lower shadows.","cards":[{"classId":"gpu","label":"GPU"}],"disclosure":"AI","fallback":false,"tier":"free"}"""));

        var outcome = await new AdvisorChatClient(http).SendAsync(ChatRequest());

        Assert.Equal(AdvisorChatStatus.Success, outcome.Status);
        Assert.Equal("Lower shadows.", outcome.Response!.Reply);
        Assert.Empty(outcome.Response.Cards.Single().Links);
        Assert.Empty(outcome.Response.Actions);
        Assert.Empty(outcome.Response.Followups);
        Assert.Equal("https://advisor-api.example/advisor/chat", http.Posts.Single().Url);
    }

    [Theory]
    [InlineData(429, "", AdvisorChatStatus.QuotaReached)]
    [InlineData(503, """{"reply":"x"}""", AdvisorChatStatus.Unavailable)]
    [InlineData(200, """{"reply":"  "}""", AdvisorChatStatus.Unavailable)]
    [InlineData(0, null, AdvisorChatStatus.Unavailable)]
    public async Task ChatRefusalsAndOutagesBecomeAStatus(int status, string? body, AdvisorChatStatus expected)
    {
        var http = body is null
            ? new FakeTransport(new HttpRequestException("offline"))
            : new FakeTransport(FakeTransport.Reply(status, body));

        var outcome = await new AdvisorChatClient(http).SendAsync(ChatRequest());

        Assert.Equal(expected, outcome.Status);
        Assert.Null(outcome.Response);
    }

    private static ReportShareRequest ShareRequest() =>
        new(null, "inst-1", "anon-1", 1, AdvisorChatRequestBuilder.BuildReport(Report()));

    private static AdvisorChatRequest ChatRequest() =>
        AdvisorChatRequestBuilder.Build(Report(), [new ChatMessage("user", "Why the dips?")], "anon-1", "key", "inst-1");

    private static CheckupReport Report()
    {
        var baseline = Captures.Of(100, 80, 9.5);
        return new CheckupReport(
            CheckupReport.CurrentSchemaVersion, DateTimeOffset.UtcNow, CheckupStage.Reported, null, 144,
            Captures.Profile(), 3, CheckupBaselineMode.Live, baseline, DateTimeOffset.UtcNow, null,
            BottleneckClassifier.Classify(Captures.Profile(), 144, baseline), ["latency.hags"], null, null, null, null);
    }
}
