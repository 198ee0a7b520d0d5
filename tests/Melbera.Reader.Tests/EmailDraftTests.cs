using System.Text;
using System.Text.RegularExpressions;

namespace Melbera.Reader.Tests;

public class EmailDraftTests
{
    [Fact]
    public async Task DraftCarriesThePdfNamedAfterTheDocument()
    {
        // Longer than one encoded word, with a surrogate pair where the first word ends.
        const string name = "Contratto n.12😀 – versione è";
        var pdf = Encoding.ASCII.GetBytes("%PDF-1.7\n" + new string('x', 300) + "\n%%EOF");
        var attachment = await EmailComposer.PrepareAsync(pdf, Path.Combine(Path.GetTempPath(), name + ".pdf"));
        var draft = File.ReadAllText(EmailComposer.CreateDraft(attachment), Encoding.ASCII);

        var (headers, body) = Part(draft);
        Assert.Equal("1", headers["X-Unsent"]);
        Assert.Equal(name, Decode(headers["Subject"]));
        var boundary = Regex.Match(headers["Content-Type"], "multipart/mixed; boundary=\"(.+)\"").Groups[1].Value;
        Assert.EndsWith("--" + boundary + "--\r\n", body);
        var file = body.Split("--" + boundary)[1..^1].Select(Part).Single(part => part.Headers["Content-Type"].StartsWith("application/pdf"));
        Assert.Equal(name + ".pdf", Decode(file.Headers["Content-Disposition"]));
        Assert.Equal("base64", file.Headers["Content-Transfer-Encoding"]);
        Assert.Equal(pdf, Convert.FromBase64String(file.Body));
    }

    [Fact]
    public async Task CleanupKeepsTheAttachmentsOfTheLastDay()
    {
        var old = await EmailComposer.PrepareAsync([1], "vecchio.pdf");
        var recent = await EmailComposer.PrepareAsync([2], "recente.pdf");
        Directory.SetLastWriteTimeUtc(Path.GetDirectoryName(old.Path)!, DateTime.UtcNow.AddDays(-2));
        EmailComposer.Cleanup();
        Assert.False(File.Exists(old.Path));
        Assert.True(File.Exists(recent.Path));
    }

    // Headers unfolded up to the blank line, and the body after it.
    private static (Dictionary<string, string> Headers, string Body) Part(string text)
    {
        var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var headers = text[..end].Trim().Replace("\r\n ", " ").Split("\r\n").Select(line => line.Split(": ", 2))
            .ToDictionary(pair => pair[0], pair => pair[1], StringComparer.OrdinalIgnoreCase);
        return (headers, text[(end + 4)..]);
    }

    private static string Decode(string value) => string.Concat(Regex.Matches(value, @"=\?utf-8\?B\?([^?]*)\?=")
        .Select(match => Encoding.UTF8.GetString(Convert.FromBase64String(match.Groups[1].Value))));
}
