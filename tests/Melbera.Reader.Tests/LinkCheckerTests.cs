using System.Net;

namespace Melbera.Reader.Tests;

public class LinkCheckerTests
{
    /// <summary>Answers in place of the resolver, so nothing leaves the process.</summary>
    sealed class Resolver(Func<byte[], HttpResponseMessage> answer) : HttpMessageHandler
    {
        public readonly List<HttpRequestMessage> Requests = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request);
            return answer(await request.Content!.ReadAsByteArrayAsync(cancellationToken));
        }
    }

    /// <summary>The query's question echoed with one A record, or with NXDOMAIN when address is null.</summary>
    static HttpResponseMessage Reply(byte[] query, string? address)
    {
        byte[] header = [0, 0, 0x81, address is null ? (byte)0x83 : (byte)0x80, 0, 1, 0, address is null ? (byte)0 : (byte)1, 0, 0, 0, 0];
        byte[] answer = address is null ? [] : [0xC0, 12, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, .. IPAddress.Parse(address).GetAddressBytes()];
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent([.. header, .. query[12..^11], .. answer]) };
    }

    [Theory]
    [InlineData(LinkCheckProvider.Cloudflare, "93.184.216.34", LinkVerdict.NotBlocked)]
    [InlineData(LinkCheckProvider.Cloudflare, "0.0.0.0", LinkVerdict.Blocked)]
    [InlineData(LinkCheckProvider.Quad9, null, LinkVerdict.Blocked)]
    public async Task ResolverAnswerGivesTheVerdict(LinkCheckProvider provider, string? address, LinkVerdict verdict)
    {
        var settings = new LinkSecuritySettings { Provider = provider };
        var resolver = new Resolver(query => Reply(query, address));
        var check = await new LinkChecker(settings, new HttpClient(resolver)).CheckAsync(LinkSafety.Analyze("https://www.esempio.it/pagina"), CancellationToken.None);
        Assert.Equal(verdict, check.Verdict);
        var request = Assert.Single(resolver.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal(settings.Endpoint, request.RequestUri!.AbsoluteUri);
        Assert.Equal("application/dns-message", request.Content!.Headers.ContentType!.MediaType);
    }

    [Fact]
    public async Task FailingResolverLeavesTheCheckUnavailable()
    {
        var resolver = new Resolver(_ => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
        var check = await new LinkChecker(new LinkSecuritySettings(), new HttpClient(resolver)).CheckAsync(LinkSafety.Analyze("https://esempio.it/"), CancellationToken.None);
        Assert.Equal(LinkVerdict.Unavailable, check.Verdict);
    }

    [Fact]
    public async Task LocalOnlySendsNothing()
    {
        var resolver = new Resolver(query => Reply(query, "93.184.216.34"));
        var check = await new LinkChecker(new LinkSecuritySettings { Provider = LinkCheckProvider.LocalOnly }, new HttpClient(resolver)).CheckAsync(LinkSafety.Analyze("https://esempio.it/"), CancellationToken.None);
        Assert.Equal(LinkVerdict.Unavailable, check.Verdict);
        Assert.Empty(resolver.Requests);
    }
}
