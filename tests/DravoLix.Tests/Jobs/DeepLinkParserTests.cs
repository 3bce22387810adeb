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
        Assert.True(DeepLinkParser.TryParse(raw, out var request));
        Assert.Equal(new JobRequest(kind, gameId, JobSource.DeepLink), request);
    }

    [Theory]
    [InlineData("dravolix://job/portal")]                      // unknown kind
    [InlineData("dravolix://job/Crash")]                       // case matters
    [InlineData("https://job/crash")]                          // wrong scheme
    [InlineData("dravolix://jobs/crash")]                      // wrong host
    [InlineData("dravolix://job/crash/extra")]                 // more than one segment
    [InlineData("dravolix://job/crash?game=not-a-game")]       // game KnownGames does not know
    [InlineData("dravolix://job/crash?src=a&src=a")]           // repeated key
    [InlineData("dravolix://job/crash?ref=x")]                 // unknown key
    [InlineData("dravolix://job/crash?src=Upper")]             // value outside the allowlist
    [InlineData("dravolix://job/crash?src")]                   // pair without '='
    [InlineData("not a link")]
    [InlineData("")]
    public void Rejects_malformed_and_unknown(string raw)
    {
        Assert.False(DeepLinkParser.TryParse(raw, out var request));
        Assert.Null(request);
    }

    [Fact]
    public void Rejects_oversized_link()
    {
        Assert.False(DeepLinkParser.TryParse("dravolix://job/crash?src=" + new string('a', 600), out _));
    }
}
