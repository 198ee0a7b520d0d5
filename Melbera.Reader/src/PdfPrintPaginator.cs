using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Melbera.Reader;

/// <summary>
/// Prints pages first..last of the raster, one sheet each, every page scaled to fit the printable
/// area and centred in it. The preview draws its sheet with ComposePage, so it shows what prints.
/// </summary>
public sealed class PdfPrintPaginator : DocumentPaginator
{
    private const double PrintDpi = 300;
    private readonly PdfRasterDocument raster;
    private readonly int first;
    private readonly int last;
    private readonly Rect printable;
    private Size media;

    public PdfPrintPaginator(PdfRasterDocument raster, int first, int last, Size media, Rect printable)
    {
        this.raster = raster;
        this.first = first;
        this.last = last;
        this.media = media;
        this.printable = printable;
    }

    public override bool IsPageCountValid => true;
    public override int PageCount => last - first + 1;
    public override Size PageSize { get => media; set => media = value; }
    public override IDocumentPaginatorSource Source => null!;

    /// <summary>
    /// The print system asks for pages synchronously on the UI thread. The render runs on the
    /// thread pool so its continuations do not wait for the blocked dispatcher.
    /// </summary>
    public override DocumentPage GetPage(int pageNumber)
    {
        var index = first + pageNumber;
        var bitmap = Task.Run(() => raster.RenderAtDpiAsync(index, PrintDpi)).GetAwaiter().GetResult();
        var page = raster.PageSize(index);
        return ComposePage(bitmap, new Size(page.Width, page.Height), media, printable);
    }

    public static DocumentPage ComposePage(BitmapSource bitmap, Size page, Size media, Rect printable)
    {
        // Uniform scale into the printable area: an A4 page on A4 paper with 5 mm margins shrinks
        // to about 95%, an A5 page grows to fill it.
        var scale = Math.Min(printable.Width / page.Width, printable.Height / page.Height);
        var size = new Size(page.Width * scale, page.Height * scale);
        var target = new Rect(printable.X + (printable.Width - size.Width) / 2, printable.Y + (printable.Height - size.Height) / 2, size.Width, size.Height);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // The white sheet gives the drawing the full media bounds, so the preview's image
            // lines up with the paper.
            context.DrawRectangle(Brushes.White, null, new Rect(media));
            context.DrawImage(bitmap, target);
        }
        return new DocumentPage(visual, media, new Rect(media), printable);
    }
}
