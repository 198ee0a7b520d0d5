using System.IO;
using System.Text;

namespace Melbera.Reader;

/// <summary>
/// The PDF attachment handed to the mail client and, where direct composition is unavailable, the
/// .eml draft that carries it. Each e-mail gets its own temp folder.
/// </summary>
public static class EmailComposer
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "MelberaReader", "Email");

    /// <summary>
    /// Removes the folders of earlier e-mails. A folder used in the last day stays, since its mail
    /// client may still be composing with it; locked folders are skipped.
    /// </summary>
    public static void Cleanup()
    {
        if (!Directory.Exists(Root)) return;
        foreach (var directory in Directory.GetDirectories(Root))
            if (Directory.GetLastWriteTimeUtc(directory) < DateTime.UtcNow.AddDays(-1))
                try { Directory.Delete(directory, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>The attachment is named after the document, whose name is also the subject.</summary>
    public static async Task<EmailAttachment> PrepareAsync(byte[] pdf, string sourcePath)
    {
        var name = Path.GetFileNameWithoutExtension(sourcePath);
        if (string.IsNullOrWhiteSpace(name)) name = "Documento";
        var directory = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, name + ".pdf");
        await File.WriteAllBytesAsync(path, pdf);
        return new EmailAttachment(path, name);
    }

    /// <summary>
    /// Writes a MIME draft beside the attachment, with the PDF in base64. X-Unsent makes the mail
    /// client open it as a new message to complete rather than as a received one.
    /// </summary>
    public static string CreateDraft(EmailAttachment attachment)
    {
        var boundary = "melbera-" + Guid.NewGuid().ToString("N");
        var name = Encoded(Path.GetFileName(attachment.Path));
        var draft = Path.ChangeExtension(attachment.Path, ".eml");
        File.WriteAllText(draft, string.Join("\r\n",
            "X-Unsent: 1", "MIME-Version: 1.0", "Subject: " + Encoded(attachment.Subject),
            $"Content-Type: multipart/mixed; boundary=\"{boundary}\"", "",
            "--" + boundary, "Content-Type: text/plain; charset=utf-8", "", "",
            "--" + boundary, $"Content-Type: application/pdf; name=\"{name}\"",
            $"Content-Disposition: attachment; filename=\"{name}\"", "Content-Transfer-Encoding: base64", "",
            Convert.ToBase64String(File.ReadAllBytes(attachment.Path), Base64FormattingOptions.InsertLineBreaks),
            "--" + boundary + "--", ""), Encoding.ASCII);
        return draft;
    }

    // RFC 2047 encoded words of at most 15 UTF-16 characters (45 UTF-8 bytes) each, so no line
    // grows past the header limit; a surrogate pair is never split.
    private static string Encoded(string text)
    {
        var words = new List<string>();
        for (int start = 0, length; start < text.Length; start += length)
        {
            length = Math.Min(15, text.Length - start);
            if (char.IsHighSurrogate(text[start + length - 1]) && start + length < text.Length) length--;
            words.Add("=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text.Substring(start, length))) + "?=");
        }
        return string.Join("\r\n ", words);
    }
}
