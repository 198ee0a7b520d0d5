namespace Melbera.Reader;

public static class PdfRenderCompatibility
{
    /// <summary>
    /// Encrypted files, finalized ones among them, reach the Windows renderer as a plain copy of
    /// their pages, so it never depends on the security handler they were written with. The
    /// workspace applies their permissions itself.
    /// </summary>
    public static byte[] Prepare(byte[] pdf) =>
        PdfPermissions.IsEncrypted(pdf) ? PdfWorkingCopy.Build(pdf, null, CancellationToken.None) : pdf;
}
