using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Melbera.Reader;

/// <summary>The permissions a PDF's security handler grants to readers without the owner password.</summary>
public static class PdfPermissions
{
    public static bool AllowsContentCopy(byte[] pdf)
    {
        using var document = Open(pdf);
        return document.SecuritySettings.PermitExtractContent;
    }

    public static void DemandContentCopy(byte[] pdf)
    {
        if (!AllowsContentCopy(pdf)) throw new InvalidOperationException("Il PDF non consente la copia o l’estrazione dei contenuti.");
    }

    /// <summary>
    /// Import mode also opens files protected by an owner password only, and lets their pages be
    /// copied into another document.
    /// </summary>
    internal static PdfDocument Open(byte[] pdf) => PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);

    internal static bool IsEncrypted(PdfDocument document) => document.SecurityHandler.Elements.ContainsKey("/Filter");

    /// <summary>
    /// Only files that name an /Encrypt dictionary are parsed; it stands uncompressed in every
    /// encrypted file's trailer.
    /// </summary>
    internal static bool IsEncrypted(byte[] pdf)
    {
        if (pdf.AsSpan().IndexOf("/Encrypt"u8) < 0) return false;
        using var document = Open(pdf);
        return IsEncrypted(document);
    }
}
