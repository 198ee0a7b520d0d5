using PdfSharp.Pdf;

namespace Melbera.Reader;

public static class PdfWorkingCopy
{
    /// <summary>
    /// The pages of a finalized file copied into a new document, without its protection and its
    /// finalized mark, so the copy opens editable.
    /// </summary>
    public static byte[] Build(byte[] finalized, IProgress<(int Done, int Total)>? progress, CancellationToken cancellation)
    {
        using var source = PdfPermissions.Open(finalized);
        using var copy = new PdfDocument();
        copy.Info.Creator = "MELBERA READER";
        for (int i = 0; i < source.PageCount; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            copy.AddPage(source.Pages[i]);
            progress?.Report((i + 1, source.PageCount));
        }
        using var output = new MemoryStream();
        copy.Save(output, false);
        return output.ToArray();
    }
}
