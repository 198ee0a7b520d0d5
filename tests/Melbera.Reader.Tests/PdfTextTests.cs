using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Melbera.Reader.Tests;

public class PdfTextTests
{
    [Fact]
    public void ExtractReadsColumnsInOrder()
    {
        var pdf = PdfEditableLayersTests.Document(1, document =>
        {
            using var graphics = XGraphics.FromPdfPage(document.Pages[0], XGraphicsPdfPageOptions.Append);
            var font = new XFont("Arial", 10);
            // Drawn out of reading order, the second column first.
            foreach (var (text, x, y) in new[] { ("Seconda colonna in alto", 320, 100), ("Terza riga a sinistra", 50, 130), ("Prima riga a sinistra", 50, 100), ("Seconda colonna in basso", 320, 115), ("Seconda riga a sinistra", 50, 115) })
                graphics.DrawString(text, font, XBrushes.Black, x, y);
        });
        Assert.Equal("Pagina 1\nPrima riga a sinistra\nSeconda riga a sinistra\nTerza riga a sinistra\nSeconda colonna in alto\nSeconda colonna in basso", PdfText.Extract(pdf));
    }

    [Fact]
    public void OcrMarkIsRecognised()
    {
        var pdf = PdfEditableLayersTests.Document(2, document => document.Pages[1].Elements.SetString("/MelberaReaderOcr", "v1"));
        using var read = UglyToad.PdfPig.PdfDocument.Open(pdf);
        Assert.Equal([false, true], read.GetPages().Select(PdfText.HasOcr));
    }
}
