using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Melbera.Reader.Tests;

public class PdfFinalizationTests
{
    sealed class Reports : List<(int Done, int Total)>, IProgress<(int Done, int Total)>
    {
        public void Report((int Done, int Total) value) => Add(value);
    }

    /// <summary>As BuildFinalizedOutputAsync writes it: one full-page image per page.</summary>
    static byte[] Finalized()
    {
        using var pdf = new PdfDocument();
        pdf.Info.Creator = "MELBERA READER";
        foreach (var (width, height) in new[] { (612, 792), (792, 612) })
        {
            var page = pdf.AddPage();
            page.Width = XUnit.FromPoint(width); page.Height = XUnit.FromPoint(height);
            using var image = XImage.FromStream(new MemoryStream(Convert.FromBase64String(PdfEditableLayersTests.Png)));
            using var graphics = XGraphics.FromPdfPage(page);
            graphics.DrawImage(image, 0, 0, width, height);
        }
        PdfFinalization.Protect(pdf);
        return PdfEditableLayersTests.Save(pdf);
    }

    [Fact]
    public void FinalizedFileGivesAnEditableWorkingCopy()
    {
        var finalized = Finalized();
        var opened = PdfEditableLayers.Prepare(finalized, PdfEditableLayersTests.Validate, PdfEditableLayersTests.Fonts);
        Assert.Equal((true, false, false), (opened.CanCreateWorkingCopy, opened.AllowsCopy, opened.Signed));
        Assert.StartsWith("Documento finalizzato", opened.ReadOnlyReason);
        Assert.Empty(PdfEditableLayers.Read(finalized, PdfEditableLayersTests.Validate, PdfEditableLayersTests.Fonts).Additions);
        Assert.False(PdfPermissions.AllowsContentCopy(finalized));
        Assert.True(PdfPermissions.AllowsContentCopy(PdfRenderCompatibility.Prepare(finalized)));

        var reports = new Reports();
        var copy = PdfWorkingCopy.Build(finalized, reports, CancellationToken.None);
        Assert.Equal([(1, 2), (2, 2)], reports);
        var reopened = PdfEditableLayers.Prepare(copy, PdfEditableLayersTests.Validate, PdfEditableLayersTests.Fonts);
        Assert.Equal((null, true, false), (reopened.ReadOnlyReason, reopened.AllowsCopy, reopened.CanCreateWorkingCopy));
        Assert.True(reopened.Access is [null, null]);
        using var pages = PdfReader.Open(new MemoryStream(copy), PdfDocumentOpenMode.Import);
        Assert.Equal([(612d, 792d), (792d, 612d)], pages.Pages.Cast<PdfPage>().Select(page => (page.Width.Point, page.Height.Point)));
    }

    [Fact]
    public void CancelledWorkingCopyStops() =>
        Assert.Throws<OperationCanceledException>(() => PdfWorkingCopy.Build(Finalized(), null, new CancellationToken(true)));
}
