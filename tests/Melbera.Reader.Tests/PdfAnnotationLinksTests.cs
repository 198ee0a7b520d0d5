using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace Melbera.Reader.Tests;

public class PdfAnnotationLinksTests
{
    /// <summary>
    /// A 612 × 792 pt page with a web link, a link to page 2 and a link to a named destination on
    /// page 2, read back the way PdfWorkspace opens it.
    /// </summary>
    static PdfDocument Document(int rotate)
    {
        using var pdf = new PdfDocument();
        var page = pdf.AddPage(); page.Width = XUnit.FromPoint(612); page.Height = XUnit.FromPoint(792); page.Rotate = rotate;
        pdf.AddPage();
        page.AddWebLink(new PdfRectangle(new XPoint(72, 692), new XPoint(172, 712)), "https://esempio.it/");
        page.AddDocumentLink(new PdfRectangle(new XPoint(72, 600), new XPoint(172, 620)), 2);
        pdf.AddNamedDestination("capitolo", 2, PdfNamedDestinationParameters.CreateFit());
        page.AddDocumentLink(new PdfRectangle(new XPoint(72, 500), new XPoint(172, 520)), "capitolo");
        using var stream = new MemoryStream(); pdf.Save(stream, false);
        return PdfReader.Open(new MemoryStream(stream.ToArray()), PdfDocumentOpenMode.Import);
    }

    static void Near(PageTextBounds expected, PageTextBounds actual)
    {
        Assert.Equal(expected.Left, actual.Left, 3); Assert.Equal(expected.Top, actual.Top, 3);
        Assert.Equal(expected.Width, actual.Width, 3); Assert.Equal(expected.Height, actual.Height, 3);
    }

    [Fact]
    public void LinksAreReadUprightAndTurnedWithTheirDestinations()
    {
        using var pdf = Document(0);
        var links = PdfAnnotationLinks.Read(pdf, 0, (816, 1056), 0, page => page == 1 ? 5 : null).ToList();
        Assert.Equal(3, links.Count);
        Near(new(96, 106.667, 133.333, 26.667), links[0].Bounds);
        Assert.Equal(("https://esempio.it/", (int?)null), (links[0].Target, links[0].DestinationPage));
        Assert.Equal([5, 5], links.Skip(1).Select(link => link.DestinationPage));
        Assert.All(links, link => Assert.Equal("Collegamento nel PDF", link.Label));
        var turned = PdfAnnotationLinks.Read(pdf, 0, (816, 1056), 90, page => 1).First();
        Near(new(922.667, 96, 26.667, 133.333), turned.Bounds);
    }

    [Fact]
    public void PageRotationIsAppliedAndDroppedDestinationsAreLeftOut()
    {
        using var pdf = Document(90);
        var link = Assert.Single(PdfAnnotationLinks.Read(pdf, 0, (1056, 816), 0, page => null));
        Near(new(922.667, 96, 26.667, 133.333), link.Bounds);
    }
}
