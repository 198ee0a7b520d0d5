/*
 * Holds the chosen DNS-over-HTTPS service for link checks and derives from it the endpoint, a
 * display name, a privacy notice and a hash key for the notice the user accepted. NoticeKey hashes
 * the notice version, provider and resolved endpoint, so a stored AcceptedNoticeKey matches only
 * while the same provider and endpoint stay selected; changing either turns HasAcknowledgedNotice
 * false until a new key is stored. Derived properties are JsonIgnore, so only the four settings
 * are serialized, and a custom endpoint is validated again on every read of Endpoint.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Globalization;

namespace Melbera.Reader;

public sealed record LinkSecuritySettings
{
    /// <summary>
    /// Mixed into NoticeKey, so changing this string makes every stored AcceptedNoticeKey stop
    /// matching.
    /// </summary>
    private const string NoticeVersion = "link-notice-1";
    public LinkCheckProvider Provider { get; init; } = LinkCheckProvider.Cloudflare;
    public string CustomEndpoint { get; init; } = "";
    public bool RememberAcknowledgment { get; init; } = true;
    public string AcceptedNoticeKey { get; init; } = "";

    [JsonIgnore]
    public string ProviderName => Provider switch
    {
        LinkCheckProvider.Cloudflare => "Cloudflare",
        LinkCheckProvider.Quad9 => "Quad9",
        LinkCheckProvider.Custom => "Servizio aziendale",
        LinkCheckProvider.LocalOnly => "Solo controlli locali",
        _ => "Servizio non valido",
    };

    /// <summary>
    /// Custom runs ValidateEndpoint on each read and can throw ArgumentException; an undefined enum
    /// value throws InvalidDataException; LocalOnly gives an empty endpoint.
    /// </summary>
    [JsonIgnore]
    public string Endpoint => Provider switch
    {
        LinkCheckProvider.Cloudflare => "https://security.cloudflare-dns.com/dns-query",
        LinkCheckProvider.Quad9 => "https://dns.quad9.net/dns-query",
        LinkCheckProvider.Custom => ValidateEndpoint(CustomEndpoint),
        LinkCheckProvider.LocalOnly => "",
        _ => throw new InvalidDataException("Servizio di verifica non riconosciuto. Sceglilo in Sicurezza collegamenti."),
    };

    /// <summary>
    /// Uppercase hex SHA-256 of "link-notice-1|&lt;enum name&gt;|&lt;endpoint&gt;"; reading it
    /// throws whatever Endpoint throws.
    /// </summary>
    [JsonIgnore]
    public string NoticeKey => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        NoticeVersion + "|" + Provider + "|" + Endpoint)));

    [JsonIgnore]
    public bool HasAcknowledgedNotice
    {
        get
        {
            // Both exceptions Endpoint can raise become false, so an invalid custom endpoint or
            // unknown provider reads as not acknowledged instead of throwing.
            try { return RememberAcknowledgment && AcceptedNoticeKey == NoticeKey; }
            catch (ArgumentException) { return false; }
            catch (InvalidDataException) { return false; }
        }
    }

    [JsonIgnore]
    public string PrivacyNotice => Provider == LinkCheckProvider.LocalOnly
        ? "Non viene interrogato alcun servizio di verifica esterno. Restano i controlli locali sull’indirizzo; la reputazione del dominio non viene verificata. Il browser contatterà il sito soltanto dopo Apri."
        : $"Per la verifica online viene comunicato a {ProviderName} soltanto il dominio. Il servizio vede anche l’indirizzo IP della connessione. Il PDF, il percorso e i parametri del link non vengono trasmessi. Non viene usato un altro servizio in caso di errore.";

    public static string ValidateEndpoint(string? value)
    {
        // Runs on the untrimmed value, so even leading or trailing tabs or zero-width characters
        // reject the input rather than being trimmed away.
        if (value is not null && value.Any(c => char.IsControl(c) ||
            char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format))
            throw new ArgumentException("L’indirizzo non deve contenere caratteri invisibili.");
        value = value?.Trim();
        // Null becomes null after Trim and fails IsNullOrEmpty; short-circuiting means uri is read
        // only after TryCreate succeeded.
        if (string.IsNullOrEmpty(value) || value.Length > 2048 || value.Any(char.IsWhiteSpace)
            || value.Contains('\\') || !Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Uri.UriSchemeHttps || uri.Host.Length == 0 || uri.UserInfo.Length != 0
            || uri.Query.Length != 0 || uri.Fragment.Length != 0)
            throw new ArgumentException("Inserisci l’indirizzo HTTPS del servizio DNS over HTTPS aziendale, senza credenziali, parametri o frammenti. Esempio: https://dns.azienda.it/dns-query");
        return uri.AbsoluteUri;
    }
}
