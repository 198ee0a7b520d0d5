/*
 * Loads a plain-text file into a normalized string and renders such text as a paginated A4 PDF.
 * Read decodes strict UTF-8, honoring byte-order marks, and falls back to Windows-1252 when the
 * bytes are not valid UTF-8. It then rejects text containing NUL characters and normalizes line
 * endings and tabs. ToPdf splits the text on form feeds into forced page breaks and wraps each
 * line at grapheme boundaries, using widths measured in Consolas 11 pt, within 42-point margins
 * and 14-point lines.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System.Text;

namespace Melbera.Reader;

public static class TextDocuments
{
    public static string Read(string path)
    {
        // The size check runs before any decoding, so an oversized file is rejected without being
        // read.
        if (new FileInfo(path).Length > 20_000_000) throw new IOException("Il file TXT può occupare al massimo 20 MB.");
        string text;
        try
        {
            // The second UTF8Encoding argument makes invalid bytes throw, which triggers the
            // fallback below; BOM detection lets UTF-16 files with a mark decode correctly.
            using var reader = new StreamReader(path, new UTF8Encoding(false, true), true);
            text = reader.ReadToEnd();
        }
        catch (DecoderFallbackException)
        {
            // Code page 1252 is only available through GetEncoding once this provider is
            // registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            text = File.ReadAllText(path, Encoding.GetEncoding(1252));
        }
        // UTF-16 text without a BOM, read as single bytes, shows up here as embedded NUL
        // characters.
        if (text.Contains('\0')) throw new InvalidDataException("Il file TXT contiene dati binari o una codifica non riconosciuta. Usa UTF-8 o UTF-16 con indicazione della codifica.");
        // CRLF is replaced first so that each pair becomes one newline rather than two.
        return text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\t", "    ");
    }

    public static byte[] ToPdf(string text)
    {
        using PdfDocument pdf = new();
        XFont font = new("Consolas", 11);
        double y = 0;
        XGraphics? graphics = null;
        // Disposes the previous page's graphics, enforces the 1000-page cap and resets y to the
        // 42-point top margin.
        void Page()
        {
            graphics?.Dispose();
            if (pdf.PageCount >= 1000) throw new InvalidOperationException("Il testo supera il limite di 1000 pagine.");
            PdfPage page = pdf.AddPage();
            page.Size = PdfSharp.PageSize.A4;
            graphics = XGraphics.FromPdfPage(page);
            y = 42;
        }
        Page();
        try
        {
            foreach (var (value, index) in text.Split('\f').Select((value, index) => (value, index)))
            {
                if (index > 0) Page();
                foreach (var sourceLine in value.Split('\n'))
                {
                    // Wrapping only at these cluster starts keeps surrogate pairs and combining
                    // marks on one line.
                    var boundaries = System.Globalization.StringInfo.ParseCombiningCharacters(sourceLine);
                    int boundaryIndex = 0;
                    do
                    {
                        // Starts a new page when another 14-point line would reach the 42-point
                        // bottom margin.
                        if (y + 14 > pdf.Pages[^1].Height.Point - 42) Page();
                        int remaining = boundaries.Length - boundaryIndex;
                        int take = remaining;
                        // For an empty line, remaining and take are 0, so y advances one line and
                        // the loop ends.
                        if (remaining > 0)
                        {
                            // Binary search for the most clusters whose measured width fits the
                            // page width minus both 42-point margins.
                            int low = 1, high = remaining;
                            while (low <= high)
                            {
                                int middle = (low + high) / 2;
                                int nextBoundary = boundaryIndex + middle < boundaries.Length ? boundaries[boundaryIndex + middle] : sourceLine.Length;
                                if (graphics!.MeasureString(sourceLine[boundaries[boundaryIndex]..nextBoundary], font).Width <= pdf.Pages[^1].Width.Point - 84) { take = middle; low = middle + 1; }
                                else high = middle - 1;
                            }
                            int endBoundary = boundaryIndex + take < boundaries.Length ? boundaries[boundaryIndex + take] : sourceLine.Length;
                            graphics!.DrawString(sourceLine[boundaries[boundaryIndex]..endBoundary], font, XBrushes.Black, new XPoint(42, y), XStringFormats.TopLeft);
                        }
                        y += 14;
                        boundaryIndex += take;
                    } while (boundaryIndex < boundaries.Length);
                }
            }
        }
        finally { graphics?.Dispose(); }
        using MemoryStream stream = new();
        pdf.Save(stream, false);
        return stream.ToArray();
    }
}
