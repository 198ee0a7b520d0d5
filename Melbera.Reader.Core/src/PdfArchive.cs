using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Melbera.Reader;

/// <summary>PDF/A profiles of the visual copy; the name's last two characters are part and conformance.</summary>
public enum PdfArchiveProfile { PdfA1b, PdfA2b, PdfA3b }

/// <summary>PDF/A visual copies of the rendered pages, and PDF/A files back to standard PDF.</summary>
public static class PdfArchive
{
    const string IdentificationNamespace = "http://www.aiim.org/pdfa/ns/id/";

    public static string Label(PdfArchiveProfile profile) => "PDF/A-" + profile.ToString()[4..];

    /// <summary>
    /// The identification lives in the catalog's XMP metadata: without it PDFsharp writes fresh
    /// metadata that names no PDF/A part. The snapshot of an edited document has already lost it,
    /// so the original tells whether the document is a PDF/A.
    /// </summary>
    public static async Task WriteStandardCopyAsync(string destination, byte[] original, byte[] snapshot)
    {
        var bytes = await Task.Run(() =>
        {
            using (var source = PdfReader.Open(new MemoryStream(original), PdfDocumentOpenMode.Import))
                if (source.Internals.Catalog.Elements.GetDictionary("/Metadata")?.Stream?.UnfilteredValue is not { } xmp || !System.Text.Encoding.UTF8.GetString(xmp).Contains(IdentificationNamespace))
                    throw new InvalidOperationException("Il documento non è un PDF/A: è già un PDF standard.");
            using var pdf = PdfReader.Open(new MemoryStream(snapshot), PdfDocumentOpenMode.Modify);
            if (pdf.Internals.Catalog.Elements.GetDictionary("/Metadata") is { } metadata) pdf.Internals.RemoveObject(metadata);
            pdf.Internals.Catalog.Elements.Remove("/Metadata");
            using var output = new MemoryStream(); pdf.Save(output, false); return output.ToArray();
        });
        await File.WriteAllBytesAsync(destination, bytes);
    }

    /// <summary>A visual copy reproduces the content, so it needs the same permission as copying it.</summary>
    public static void DemandVisualConversion(byte[] original, byte[] snapshot)
    {
        PdfPermissions.DemandContentCopy(original);
        if (!ReferenceEquals(original, snapshot)) PdfPermissions.DemandContentCopy(snapshot);
    }

    /// <summary>
    /// Each page becomes one image of its rendering, sized like the page (1/96 inch units). PDFsharp
    /// adds the sRGB output intent (with its ICC profile), the XMP metadata in step with the
    /// document information and the trailer ID, but always names part 1, conformance A.
    /// </summary>
    public static async Task WriteVisualCopyAsync(string destination, PdfArchiveProfile profile, int pageCount, Func<int, (double Width, double Height)> pageSize,
        Func<int, Task<(int Width, int Height, int Stride, byte[] Pixels)>> renderBgr32, IProgress<(int Done, int Total)>? progress)
    {
        using var pdf = new PdfDocument();
        pdf.Info.Creator = "MELBERA READER";
        for (int index = 0; index < pageCount; index++)
        {
            var size = pageSize(index);
            var rendered = await renderBgr32(index);
            await Task.Run(() =>
            {
                // A bottom-up 32-bit BMP holds the Bgr32 rows as they are; PDFsharp embeds it as
                // an RGB image without alpha.
                using var bitmap = new MemoryStream();
                using (var writer = new BinaryWriter(bitmap, System.Text.Encoding.ASCII, true))
                {
                    int row = rendered.Width * 4;
                    writer.Write("BM"u8); writer.Write(54 + row * rendered.Height); writer.Write(0); writer.Write(54);
                    writer.Write(40); writer.Write(rendered.Width); writer.Write(rendered.Height); writer.Write((short)1); writer.Write((short)32);
                    writer.Write(0); writer.Write(row * rendered.Height); writer.Write(0L); writer.Write(0L);
                    for (int y = rendered.Height - 1; y >= 0; y--) writer.Write(rendered.Pixels, y * rendered.Stride, row);
                }
                bitmap.Position = 0;
                using var image = XImage.FromStream(bitmap);
                image.Interpolate = false;
                var page = pdf.AddPage();
                page.Width = XUnit.FromPoint(size.Width * 72 / 96d);
                page.Height = XUnit.FromPoint(size.Height * 72 / 96d);
                using var graphics = XGraphics.FromPdfPage(page);
                graphics.DrawImage(image, 0, 0, page.Width.Point, page.Height.Point);
            });
            progress?.Report((index + 1, pageCount));
        }
        // PDF/A mode is set only now, because PDFsharp then treats drawing outside a structure
        // element as an error.
        pdf.SetPdfA();
        var bytes = await Task.Run(() => { using var output = new MemoryStream(); pdf.Save(output, false); return output.ToArray(); });
        // The XMP stream is written uncompressed, so the profile's part digit and conformance
        // letter replace PDFsharp's in place and every offset stays valid.
        int part = bytes.AsSpan().IndexOf("<pdfaid:part>1<"u8), conformance = bytes.AsSpan().IndexOf("<pdfaid:conformance>A<"u8);
        if (part < 0 || conformance < 0) throw new InvalidDataException("Identificazione PDF/A non scritta.");
        bytes[part + 13] = (byte)profile.ToString()[4];
        bytes[conformance + 20] = (byte)char.ToUpperInvariant(profile.ToString()[5]);
        await File.WriteAllBytesAsync(destination, bytes);
    }
}
