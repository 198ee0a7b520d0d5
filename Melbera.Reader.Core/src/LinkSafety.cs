/*
 * Analyze turns a link string into a LinkAddress: it refuses empty, invisible-character, overlong
 * or unparsable text, then treats mailto and http(s) separately. Along the way it collects
 * warnings that do not block the link and records the lowercase domain. IsLocalHost decides
 * whether a host names this machine or a private or reserved range, and calls itself again on IPv6
 * forms that carry an IPv4 address. FindTextTarget turns a word of page text into an address
 * string that Analyze can then check.
 */
namespace Melbera.Reader;

public sealed record LinkAddress(
    string Original,
    System.Uri? Uri,
    string? Domain,
    string? BlockReason,
    string[] Warnings)
{
    /// <summary>
    /// Every Blocked result has a null Uri and a reason, so Allowed is false for it; only accepted
    /// addresses carry the parsed Uri.
    /// </summary>
    public bool Allowed => Uri is not null && BlockReason is null;
}

public sealed record LinkCheck(LinkVerdict Verdict, string Message, bool HasAddress = false);

/// <summary>Local checks on link addresses, before any online verification.</summary>
public static class LinkSafety
{
    static readonly System.Text.RegularExpressions.Regex WebAddress = new(
        @"^(?:https?://|www\.)[a-z0-9\-._~:/?#\[\]@!$&'()*+,;=%]+$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    /// <summary>
    /// The domain needs at least one dotted label of up to 63 characters and a final label of 2 to
    /// 63 letters.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex MailAddress = new(
        @"^(?:mailto:)?[a-z0-9!#$%&'*+/=?^_`{|}~\-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~\-]+)*@(?:[a-z0-9](?:[a-z0-9\-]{0,61}[a-z0-9])?\.)+[a-z]{2,63}$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    public static LinkAddress Analyze(string url)
    {
        // Null is handled as empty and blocked, while Original keeps the untrimmed input for
        // display.
        string original = url ?? "";
        string text = original.Trim();
        if (text.Length == 0) return Blocked(original, null, "Collegamento vuoto.");
        // Invisible characters can make an address look like another one, so they are refused.
        if (text.Any(c => char.IsControl(c) || char.IsWhiteSpace(c) || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format))
            return Blocked(original, null, "L’indirizzo contiene spazi o caratteri invisibili.");
        if (text.Length > 2048) return Blocked(original, null, "Indirizzo troppo lungo.");
        // Backslashes are refused even when Uri.TryCreate accepts the text.
        if (!Uri.TryCreate(text, UriKind.Absolute, out Uri? uri) || text.Contains('\\'))
            return Blocked(original, null, "Indirizzo non valido.");
        var warnings = new List<string>();
        if (uri.Scheme == Uri.UriSchemeMailto)
        {
            string mail = Uri.UnescapeDataString(uri.AbsoluteUri["mailto:".Length..].Split('?')[0]);
            if (!MailAddress.IsMatch(mail.Split(',')[0])) return Blocked(original, null, "Indirizzo email non valido.");
            string mailDomain = mail.Split(',')[0].Split('@')[1].ToLowerInvariant();
            if (mail.Contains(',')) warnings.Add("Il messaggio è indirizzato a più destinatari.");
            if (uri.Query.Length != 0) warnings.Add("Il collegamento precompila il messaggio email.");
            return new LinkAddress(original, uri, mailDomain, null, warnings.ToArray());
        }
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            return Blocked(original, null, $"I collegamenti di tipo “{uri.Scheme}:” non vengono aperti. Sono consentiti solo indirizzi web (http, https) ed email.");
        if (uri.UserInfo.Length != 0) return Blocked(original, null, "L’indirizzo contiene un nome utente o una password: può nascondere la vera destinazione.");
        // IdnHost yields the ASCII (punycode) form, which is why international names show up below
        // as labels starting with "xn--".
        string host = uri.IdnHost.Trim('.').ToLowerInvariant();
        if (host.Length == 0) return Blocked(original, null, "Indirizzo senza dominio.");
        // IPv6 hosts arrive in brackets, which are stripped before the range check.
        if (IsLocalHost(uri.HostNameType == UriHostNameType.IPv6 ? host.Trim('[', ']') : host))
            return Blocked(original, null, "L’indirizzo punta a questo computer, alla rete locale o a un indirizzo riservato.");
        if (uri.Scheme == Uri.UriSchemeHttp) warnings.Add("Connessione non cifrata (http): i dati possono essere letti lungo il percorso.");
        if (uri.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6) warnings.Add("L’indirizzo usa un numero IP al posto del nome del sito.");
        else if (host.Split('.').Any(label => label.StartsWith("xn--", StringComparison.Ordinal)))
            warnings.Add($"Il dominio contiene caratteri internazionali ({uri.Host}): controlla che non imiti un sito noto.");
        if (!uri.IsDefaultPort) warnings.Add($"L’indirizzo usa la porta non standard {uri.Port}.");
        if (uri.HostNameType == UriHostNameType.Dns && !host.Contains('.')) return Blocked(original, null, "Il dominio non è un indirizzo Internet completo.");
        return new LinkAddress(original, uri, uri.HostNameType == UriHostNameType.Dns ? host : null, null, warnings.ToArray());
    }

    /// <summary>
    /// True for loopback, private, link-local, shared, documentation, multicast and reserved
    /// addresses, the unspecified blocking answers and the name localhost.
    /// </summary>
    public static bool IsLocalHost(string address)
    {
        // Trailing dots, brackets and case are normalised so that "LOCALHOST." or "[::1]" match as
        // well.
        string value = address.Trim().TrimEnd('.').ToLowerInvariant();
        if (value == "localhost" || value.EndsWith(".localhost", StringComparison.Ordinal)) return true;
        if (!System.Net.IPAddress.TryParse(value.Trim('[', ']'), out var ip)) return false;
        // An IPv4-mapped IPv6 address is judged by the IPv4 rules.
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        byte[] bytes = ip.GetAddressBytes();
        // Each test compares leading bytes against one range from the summary; the masks cover
        // ranges that span several values of the second byte.
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            return bytes[0] is 0 or 10 or 127 or >= 224
                || (bytes[0] == 100 && (bytes[1] & 0xC0) == 64)
                || (bytes[0] == 169 && bytes[1] == 254)
                || (bytes[0] == 172 && (bytes[1] & 0xF0) == 16)
                || (bytes[0] == 192 && bytes[1] == 0 && bytes[2] is 0 or 2)
                || (bytes[0] == 192 && bytes[1] == 168)
                || (bytes[0] == 198 && (bytes[1] & 0xFE) == 18)
                || (bytes[0] == 198 && bytes[1] == 51 && bytes[2] == 100)
                || (bytes[0] == 203 && bytes[1] == 0 && bytes[2] == 113);
        // IPv6: unspecified, loopback, unique local, link-local, site-local, multicast,
        // documentation and the NAT64/6to4 forms that wrap an IPv4 address.
        if (ip.Equals(System.Net.IPAddress.IPv6None) || ip.Equals(System.Net.IPAddress.IPv6Loopback)) return true;
        if ((bytes[0] & 0xFE) == 0xFC || bytes[0] == 0xFF || (bytes[0] == 0xFE && (bytes[1] & 0x80) == 0x80)) return true;
        if (bytes[0] == 0x20 && bytes[1] == 0x01 && bytes[2] == 0x0D && bytes[3] == 0xB8) return true;
        // This form carries an IPv4 address in bytes 2 to 5. It is rebuilt as text and checked
        // again, so one that wraps a private IPv4 address is also refused.
        if (bytes[0] == 0x20 && bytes[1] == 0x02) return IsLocalHost(new System.Net.IPAddress(bytes.AsSpan(2, 4)).ToString());
        // Here the IPv4 address sits in the last four bytes and is checked again in the same way.
        if (bytes[0] == 0x00 && bytes[1] == 0x64 && bytes[2] == 0xFF && bytes[3] == 0x9B) return IsLocalHost(new System.Net.IPAddress(bytes.AsSpan(12, 4)).ToString());
        return false;
    }

    /// <summary>
    /// The address that a word of page text stands for: a web address (with or without scheme)
    /// or an email address, without the punctuation around it. Null for anything else.
    /// </summary>
    public static string? FindTextTarget(string word)
    {
        string text = (word ?? "").Trim().TrimStart('(', '[', '<', '"', '“', '‘', '«').TrimEnd(')', ']', '>', '"', '”', '’', '»', '.', ',', ';', ':', '!', '?');
        // Five characters is the minimum length, so very short words never match.
        if (text.Length is < 5 or > 2048) return null;
        if (WebAddress.IsMatch(text))
        {
            string target = text.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "https://" + text : text;
            return Uri.TryCreate(target, UriKind.Absolute, out var uri) && uri.Host.Contains('.') ? target : null;
        }
        // Email matches always come back with a mailto: prefix so that Analyze takes its mail
        // branch.
        if (MailAddress.IsMatch(text)) return text.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ? text : "mailto:" + text;
        return null;
    }

    /// <summary>
    /// Blocked results carry no Uri, no domain and no warnings, only the reason.
    /// </summary>
    static LinkAddress Blocked(string original, Uri? uri, string reason) => new(original, uri, null, reason, []);
}
