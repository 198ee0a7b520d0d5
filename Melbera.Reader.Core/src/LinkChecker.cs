/*
 * Sends a DNS query for the link's domain as an HTTPS POST to the configured endpoint and turns
 * the binary answer into a LinkCheck through DnsWire. The settings supply the provider, endpoint
 * and display name, and the HttpClient is either injected or one shared by all instances.
 */
using System.Net;
using System.Net.Http.Headers;

namespace Melbera.Reader;

/// <summary>
/// Online check of a link's domain over DNS over HTTPS (RFC 8484) with the resolver chosen in the
/// link-security settings. Only the domain is sent; LocalOnly sends nothing.
/// </summary>
public sealed class LinkChecker
{
    /// <summary>
    /// Redirects are not followed, and the body is capped at 65535 bytes, the largest a DNS message
    /// can be. The timeout is infinite because each call brings its own 10-second token.
    /// </summary>
    private static readonly HttpClient Shared = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan, MaxResponseContentBufferSize = 65535 };
    private readonly LinkSecuritySettings settings;
    private readonly HttpClient http;
    public LinkChecker(LinkSecuritySettings settings, HttpClient? http = null) { this.settings = settings; this.http = http ?? Shared; }

    /// <summary>
    /// Network and format failures give Unavailable; only the caller's own cancellation throws.
    /// </summary>
    public async Task<LinkCheck> CheckAsync(LinkAddress address, CancellationToken cancellation)
    {
        if (settings.Provider == LinkCheckProvider.LocalOnly) return new LinkCheck(LinkVerdict.Unavailable, "Verifica online disattivata: restano solo i controlli locali.");
        if (address.Domain is not string domain) return new LinkCheck(LinkVerdict.Unavailable, "L’indirizzo non contiene un dominio da verificare.");
        // Linking the tokens lets either the caller's cancellation or the 10-second limit stop
        // both the send and the body read.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, settings.Endpoint) { Content = new ByteArrayContent(DnsWire.Query(domain, 1)) };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/dns-message");
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/dns-message"));
            using var response = await http.SendAsync(request, timeout.Token);
            // Any status other than 200 goes through the same catch as a network failure.
            if (response.StatusCode != HttpStatusCode.OK) throw new HttpRequestException();
            return DnsWire.Read(await response.Content.ReadAsByteArrayAsync(timeout.Token), domain, 1, settings.Provider == LinkCheckProvider.Quad9);
        }
        catch (Exception ex) when (!cancellation.IsCancellationRequested && ex is HttpRequestException or InvalidDataException or ArgumentException or OperationCanceledException)
        {
            // Reached only while the caller's token is not cancelled: a 10-second timeout lands
            // here, but the caller's own cancellation, and any exception type not listed,
            // propagates.
            return new LinkCheck(LinkVerdict.Unavailable, $"{settings.ProviderName} non ha risposto in modo valido: verifica non completata.");
        }
    }
}
