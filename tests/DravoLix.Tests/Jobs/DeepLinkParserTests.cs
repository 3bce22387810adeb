using DravoLix.Core.Jobs;

namespace DravoLix.Tests.Jobs;

public sealed class DeepLinkParserTests
{
    [Theory]
    [InlineData("dravolix://job/stretch", JobKind.StretchedResolution, null)]
    [InlineData("dravolix://job/input-lag?src=newsletter", JobKind.InputLag, null)]
    [InlineData("dravolix://job/stutter?game=cs2", JobKind.StutterCheck, "cs2")]
    [InlineData("dravolix://job/tune-up", JobKind.TuneUp, null)]
    [InlineData("dravolix://job/crash?game=fortnite&src=site-1", JobKind.CrashDiagnosis, "fortnite")]
    public void Accepts_each_kind(string raw, JobKind kind, string? gameId)
    {
        // A src parameter is accepted but leaves no trace in the request, so equality with a plain
        // JobRequest holds.
        Assert.True(DeepLinkParser.TryParse(raw, out var request));
        Assert.Equal(new JobRequest(kind, gameId, JobSource.DeepLink), request);
    }

    [Theory]
    [InlineData("dravolix://job/portal")]
    [InlineData("https://job/crash")]
    [InlineData("dravolix://job/crash/extra")]
    [InlineData("dravolix://job/crash?game=not-a-game")]
    [InlineData("dravolix://job/crash?src=a&src=a")]
    [InlineData("dravolix://job/crash?ref=x")]
    [InlineData("dravolix://job/crash?src=Upper")]
    [InlineData("dravolix://job/crash?src")]
    [InlineData("not a link")]
    [InlineData("")]
    public void Rejects_malformed_and_unknown(string raw)
    {
        // A refused link must also leave the out value null, not half filled.
        Assert.False(DeepLinkParser.TryParse(raw, out var request));
        Assert.Null(request);
    }
}
