/*
 * Converts a PDF into a Word package in which each page becomes one full-page PNG image, and reads
 * the text of a selected page region as a table. WriteFaithfulAsync checks the copy permission and
 * then passes WriteFaithfulPackageAsync a callback that renders each page at 300 dpi. The package
 * writer streams each image into the zip as soon as it is rendered, while the body XML and
 * relationships build up in memory; the XML parts are written once all pages are done. ReadTable
 * selects words by their centres in rotated 1/96-inch selection units and fills a ruled grid when
 * one overlaps the selection. The edge-merging helpers share GridTolerance.
 */
using System.IO;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics;
using System.IO.Compression;
using Page = UglyToad.PdfPig.Content.Page;

namespace Melbera.Reader;

public static partial class WordExport
{
    private static XElement Section(double width, double height)
    {
        // The accepted range is 72 to 1584 points, which is 1 to 22 inches, matching the
        // centimetre range in the message; a page outside it stops the whole export.
        if (width is < 72 or > 1584 || height is < 72 or > 1584)
            throw new InvalidOperationException(
                "Questo formato pagina non è supportato dall’esportazione Word (da 2,54 a 55,88 cm per lato). Esporta in PDF per conservarlo.");
        // With zero margins, header and footer, an image anchored at page offset 0,0 covers the
        // section exactly; nextPage starts each section on a new sheet.
        return new XElement(W + "sectPr",
            new XElement(W + "type", new XAttribute(W + "val", "nextPage")),
            new XElement(W + "pgSz", new XAttribute(W + "w", Twips(width)), new XAttribute(W + "h", Twips(height))),
            new XElement(W + "pgMar",
                new XAttribute(W + "top", 0), new XAttribute(W + "right", 0),
                new XAttribute(W + "bottom", 0), new XAttribute(W + "left", 0),
                new XAttribute(W + "header", 0), new XAttribute(W + "footer", 0),
                new XAttribute(W + "gutter", 0)));
    }

    /// <summary>
    /// The line height is exactly 20 twentieths of a point and the font size is 2 half-points, so
    /// the carrier paragraphs take about 1 pt and should not push content onto an extra page.
    /// </summary>
    private static XElement TinyParagraphProperties() => new(W + "pPr",
        new XElement(W + "spacing",
            new XAttribute(W + "before", 0), new XAttribute(W + "after", 0),
            new XAttribute(W + "line", 20), new XAttribute(W + "lineRule", "exact")),
        new XElement(W + "rPr", new XElement(W + "sz", new XAttribute(W + "val", 2))));

    /// <summary>
    /// In WordprocessingML, every section except the last keeps its sectPr inside the pPr of its
    /// final paragraph, so the section break rides on a near-invisible paragraph.
    /// </summary>
    private static XElement SectionBreak(XElement section)
    {
        var paragraphProperties = TinyParagraphProperties();
        paragraphProperties.Add(section);
        return new XElement(W + "p", paragraphProperties);
    }

    private static XElement AnchorParagraph(XElement anchor) =>
        new(W + "p", TinyParagraphProperties(),
            new XElement(W + "r", new XElement(W + "drawing", anchor)));

    /// <summary>
    /// Offsets are converted from points to EMUs at 12700 per point. relativeHeight grows with id,
    /// for example id 3 gives 196608, so later drawings stack above earlier ones; the clamp keeps
    /// the product within the unsigned range. The id also has to be unique per docPr.
    /// </summary>
    private static XElement Anchor(int id, double x, double y, long cx, long cy, XElement graphic,
        bool behindText = true) =>
        new(D + "anchor",
            new XAttribute("distT", 0), new XAttribute("distB", 0),
            new XAttribute("distL", 0), new XAttribute("distR", 0),
            new XAttribute("simplePos", 0), new XAttribute("relativeHeight", Math.Min(id * 64L * 1024, uint.MaxValue)),
            new XAttribute("behindDoc", behindText ? 1 : 0), new XAttribute("locked", 0),
            new XAttribute("layoutInCell", 1), new XAttribute("allowOverlap", 1),
            new XElement(D + "simplePos", new XAttribute("x", 0), new XAttribute("y", 0)),
            new XElement(D + "positionH", new XAttribute("relativeFrom", "page"), new XElement(D + "posOffset", (long)Math.Round(x * 12700))),
            new XElement(D + "positionV", new XAttribute("relativeFrom", "page"), new XElement(D + "posOffset", (long)Math.Round(y * 12700))),
            new XElement(D + "extent", new XAttribute("cx", cx), new XAttribute("cy", cy)),
            new XElement(D + "wrapNone"),
            new XElement(D + "docPr", new XAttribute("id", id), new XAttribute("name", "Pagina o immagine " + id)),
            new XElement(D + "cNvGraphicFramePr"),
            graphic);

    public static async Task WriteFaithfulAsync(byte[] snapshot, string destination)
    {
        // Word export is a copying operation; refuse it before any byte is
        // written to the destination when a document disables extraction.
        PdfPermissions.DemandContentCopy(snapshot);
        // The raster document is disposed only after the package writer has awaited every page
        // render.
        using var raster = await PdfRasterDocument.OpenAsync(snapshot);
        await WriteFaithfulPackageAsync(destination, raster.PageCount, raster.PageSize, async index =>
        {
            // The bitmap is encoded to PNG in memory, and WriteFaithfulPackageAsync copies the
            // returned bytes straight into the zip entry.
            var image = await raster.RenderAtDpiAsync(index, 300);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using var png = new MemoryStream(); encoder.Save(png); return png.ToArray();
        });
    }

    public static async Task WriteFaithfulPackageAsync(string destination, int pageCount,
        Func<int, (double Width, double Height)> pageSize, Func<int, Task<byte[]>> renderPage)
    {
        // In Create mode only one entry can be open for writing at a time, which is why each image
        // stream is closed before the next part is started and the XML parts are written only
        // after the loop.
        using var zip = ZipFile.Open(destination, ZipArchiveMode.Create);
        var body = new XElement(W + "body");
        XNamespace rels = "http://schemas.openxmlformats.org/package/2006/relationships";
        var relationships = new XElement(rels + "Relationships");

        // pageSize and renderPage are called once per index, in ascending order. With pageCount 0
        // the body stays empty and only the package parts are written.
        for (var index = 0; index < pageCount; index++)
        {
            // Page sizes arrive in 1/96-inch units; sections and drawings use points.
            var (sourceWidth, sourceHeight) = pageSize(index);
            // For example, an 816 × 1056 page, at the 0.75 pt per unit given below, becomes 612 ×
            // 792 pt.
            var width = sourceWidth * PointsPerDip;
            var height = sourceHeight * PointsPerDip;
            var section = Section(width, height);
            // Ids start at 1 and become the relationship id "pageN" and the media file name, so
            // each page's blip embed resolves to its own PNG.
            var id = index + 1;
            var name = "page" + id;
            var imageBytes = await renderPage(index);
            using (var image = zip.CreateEntry("word/media/" + name + ".png", CompressionLevel.Fastest).Open())
            {
                // PNG rather than lossy JPEG keeps edges sharp when Word
                // rescales the page image.
                image.Write(imageBytes);
            }
            relationships.Add(new XElement(rels + "Relationship",
                new XAttribute("Id", name), new XAttribute("Type", R.NamespaceName + "/image"),
                new XAttribute("Target", "media/" + name + ".png")));
            // A 612 pt wide page gives cx = 612 × 12700 = 7772400 EMUs; the picture frame and the
            // anchor extent both use these values.
            var cx = (long)Math.Round(width * 12700);
            var cy = (long)Math.Round(height * 12700);
            var pic = new XElement(P + "pic",
                new XElement(P + "nvPicPr", new XElement(P + "cNvPr", new XAttribute("id", id), new XAttribute("name", name)), new XElement(P + "cNvPicPr", new XElement(A + "picLocks", new XAttribute("noChangeAspect", 1)))),
                new XElement(P + "blipFill", new XElement(A + "blip", new XAttribute(R + "embed", name)), new XElement(A + "stretch", new XElement(A + "fillRect"))),
                new XElement(P + "spPr", new XElement(A + "xfrm", new XElement(A + "off", new XAttribute("x", 0), new XAttribute("y", 0)), new XElement(A + "ext", new XAttribute("cx", cx), new XAttribute("cy", cy))), new XElement(A + "prstGeom", new XAttribute("prst", "rect"), new XElement(A + "avLst"))));
            body.Add(AnchorParagraph(Anchor(id, 0, 0, cx, cy, new XElement(A + "graphic", new XElement(A + "graphicData",
                new XAttribute("uri", P.NamespaceName), pic)))));
            // The last page's sectPr goes directly into the body as the final section, while
            // earlier pages end with a section-break paragraph.
            body.Add(index == pageCount - 1 ? section : SectionBreak(section));
        }

        XNamespace contentTypes = "http://schemas.openxmlformats.org/package/2006/content-types";
        void WritePart(string path, XElement part) { using var stream = zip.CreateEntry(path).Open(); part.Save(stream); }
        // The settings relationship is added after the loop; its id "settings" cannot clash with
        // the "pageN" ids.
        relationships.Add(new XElement(rels + "Relationship", new XAttribute("Id", "settings"), new XAttribute("Type", R.NamespaceName + "/settings"), new XAttribute("Target", "settings.xml")));
        // The Default entries cover every .rels and .png part by extension, so the per-page images
        // need no Override of their own.
        WritePart("[Content_Types].xml", new XElement(contentTypes + "Types", new XElement(contentTypes + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")), new XElement(contentTypes + "Default", new XAttribute("Extension", "png"), new XAttribute("ContentType", "image/png")), new XElement(contentTypes + "Override", new XAttribute("PartName", "/word/document.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml")), new XElement(contentTypes + "Override", new XAttribute("PartName", "/word/settings.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.wordprocessingml.settings+xml"))));
        WritePart("_rels/.rels", new XElement(rels + "Relationships", new XElement(rels + "Relationship", new XAttribute("Id", "document"), new XAttribute("Type", R.NamespaceName + "/officeDocument"), new XAttribute("Target", "word/document.xml"))));
        // Declaring the prefixes on the root lets every nested element serialize with a short
        // prefix instead of repeating the namespace declarations.
        WritePart("word/document.xml", new XElement(W + "document", new XAttribute(XNamespace.Xmlns + "w", W), new XAttribute(XNamespace.Xmlns + "r", R), new XAttribute(XNamespace.Xmlns + "a", A), new XAttribute(XNamespace.Xmlns + "pic", P), new XAttribute(XNamespace.Xmlns + "wp", D), body));
        WritePart("word/_rels/document.xml.rels", relationships);
        // doNotAutoCompressPictures keeps Word from downsampling the 300 dpi page images.
        WritePart("word/settings.xml", new XElement(W + "settings", new XElement(W + "doNotAutoCompressPictures")));
    }

    // Reads the text of a page region as a table: a ruled grid found on the
    // page gives the cells, otherwise the layout is inferred from word positions.
    public static TableText ReadTable(Page page, PageTextBounds area, (double Width, double Height) visibleSize,
        int rotation = 0)
    {
        // The unfiltered word list is used for grid detection and cell occupancy, so a grid that
        // runs past the selection still sees all of its words.
        var allWords = PdfText.Words(page).Where(w => !string.IsNullOrWhiteSpace(w.Text)).ToArray();
        var selected = allWords.Where(w => Matches(area, w, visibleSize, rotation)).ToArray();
        // The flag is false here and on the inferred path, and true whenever a ruled grid was
        // used.
        if (selected.Length == 0) return new TableText([], false);
        var grid = FindTables(page, allWords).FirstOrDefault(g => Matches(area, g.Bounds, visibleSize, rotation));
        if (grid is null) return TableText.Infer(selected.Select(w => ToPositioned(w, page, rotation, visibleSize)), 16);

        // A grid column counts for a row only if some word centre falls inside it; the y values
        // are top-down, measured as page.Height minus the PDF's bottom-up y.
        var occupiedCells = Enumerable.Range(0, grid.Y.Length - 1)
            .SelectMany(row => OccupiedCells(grid.X, grid.Y[row], grid.Y[row + 1], allWords)).ToArray();
        // Edges of occupied cells are clustered, so empty grid columns and rows do not add empty
        // table columns and rows.
        var xs = Coordinates(occupiedCells.SelectMany(b => new[] { b.Left, b.Right }));
        var ys = Coordinates(occupiedCells.SelectMany(b => new[] { b.Top, b.Bottom }));
        // A column or row survives only if some cell box covers it by more than the tolerance,
        // dropping slivers between nearly coincident edges.
        var cols = Enumerable.Range(0, xs.Length - 1).Where(c => occupiedCells.Any(cell => cell.Left < xs[c+1] - GridTolerance && cell.Right > xs[c] + GridTolerance)).ToArray();
        var visibleRows = Enumerable.Range(0, ys.Length - 1).Where(r => occupiedCells.Any(cell => cell.Top < ys[r+1] - GridTolerance && cell.Bottom > ys[r] + GridTolerance)).ToArray();
        if (visibleRows.Length == 0 || cols.Length == 0) return new TableText([], true);

        // Rows and columns that no cell text reaches stay null.
        var data = visibleRows.Select(_ => new string[cols.Length]).ToArray();
        // A spanning cell is placed in the first visible row and column it overlaps. If two cells
        // land on the same slot, the later one replaces the earlier.
        foreach (var cell in grid.Cells)
        {
            var box = Area(grid.X[cell.Column], grid.Y[cell.Row],
                grid.X[cell.Column + cell.Columns] - grid.X[cell.Column],
                grid.Y[cell.Row + cell.Rows] - grid.Y[cell.Row]);
            var row = Array.FindIndex(visibleRows, r => ys[r] < box.Bottom - GridTolerance && ys[r + 1] > box.Top + GridTolerance);
            var col = Array.FindIndex(cols, c => xs[c] < box.Right - GridTolerance && xs[c + 1] > box.Left + GridTolerance);
            // Only words inside the selection are kept, so a grid partly outside the selection
            // yields partial cell text.
            if (row >= 0 && col >= 0) data[row][col] = TableText.CellText(cell.Words.Where(w => Matches(area, w, visibleSize, rotation)).Select(w => ToPositioned(w, page, rotation, visibleSize)));
        }
        return new TableText(data, true);

        // The boxes of the row's grid cells, between top and bottom, that hold a word's centre.
        IEnumerable<PageTextBounds> OccupiedCells(double[] x, double top, double bottom, Word[] words) =>
            Enumerable.Range(0, x.Length - 1).Where(c => words.Any(w => w.BoundingBox.Centroid.X >= x[c] && w.BoundingBox.Centroid.X <= x[c + 1] &&
                page.Height - w.BoundingBox.Centroid.Y >= top && page.Height - w.BoundingBox.Centroid.Y <= bottom))
            .Select(c => Area(x[c], top, x[c + 1] - x[c], bottom - top));
    }

    private static PageTextBounds Area(double left, double top, double width, double height) => new(left, top, width, height);

    /// <summary>
    /// Turns top-down page points into the units the selection comes in: 1/96 inch, which is 0.75
    /// pt, on the page as shown, turned by its rotation.
    /// </summary>
    private static PageTextBounds Visible(PageTextBounds points, (double Width, double Height) size, int rotation) =>
        Area(points.Left / PointsPerDip, points.Top / PointsPerDip, points.Width / PointsPerDip, points.Height / PointsPerDip).Rotate(size.Width, size.Height, rotation);

    // A word is selected when its centre lies in the area; the page is size.Height × 0.75 points tall.
    private static bool Matches(PageTextBounds area, Word word, (double Width, double Height) size, int rotation)
    {
        // The bottom-up centroid y is flipped against the shown height converted back to points,
        // and a zero-size box is then rotated like the selection.
        var centre = Visible(Area(word.BoundingBox.Centroid.X, size.Height * PointsPerDip - word.BoundingBox.Centroid.Y, 0, 0), size, rotation);
        return area.Contains(centre.Left, centre.Top);
    }

    // A grid, in top-down page points, matches when it overlaps the area.
    private static bool Matches(PageTextBounds area, PageTextBounds grid, (double Width, double Height) size, int rotation) =>
        area.Intersects(Visible(grid, size, rotation));

    /// <summary>
    /// page.Height minus the box top gives the top-down top edge that Visible expects.
    /// </summary>
    private static PositionedText ToPositioned(Word word, Page page, int rotation, (double Width, double Height) size) =>
        new(word.Text, Visible(Area(word.BoundingBox.Left, page.Height - word.BoundingBox.Top, word.BoundingBox.Width, word.BoundingBox.Height), size, rotation));

    /// <summary>
    /// Parallel rules connect when they lie on the same line within tolerance and their spans
    /// overlap or touch. Perpendicular rules connect when each one's position falls within the
    /// other's span, widened by the tolerance.
    /// </summary>
    private static bool Connected(Rule a, Rule b)
    {
        if (a.Horizontal == b.Horizontal)
            return Math.Abs(a.At - b.At) <= GridTolerance && a.From <= b.To + GridTolerance && b.From <= a.To + GridTolerance;
        var h = a.Horizontal ? a : b;
        var v = a.Horizontal ? b : a;
        return v.At >= h.From - GridTolerance && v.At <= h.To + GridTolerance &&
               h.At >= v.From - GridTolerance && h.At <= v.To + GridTolerance;
    }

    /// <summary>
    /// A value joins the current group while it is within tolerance of that group's first value,
    /// not its last, so a slow drift still splits. With a tolerance of 2, the values 10, 11, 11.5
    /// and 13 give 10.83 and 13. Empty input gives an empty array.
    /// </summary>
    private static double[] Coordinates(IEnumerable<double> values)
    {
        var groups = new List<List<double>>();
        foreach (var value in values.Order())
            if (groups.Count == 0 || value - groups[^1][0] > GridTolerance) groups.Add([value]);
            else groups[^1].Add(value);
        return groups.Select(group => group.Average()).ToArray();
    }

    /// <summary>
    /// Coverage is walked from `from` along strokes sorted by start. Each stroke extends the reach,
    /// and a gap wider than the tolerance fails. With no strokes on the line the result is false,
    /// even for a zero-length span.
    /// </summary>
    private static bool Covered(IEnumerable<Rule> lines, bool horizontal, double at, double from, double to)
    {
        var start = from;
        // Merge touching/duplicate vector strokes before testing coverage.
        foreach (var line in lines.Where(l => l.Horizontal == horizontal && Math.Abs(l.At - at) <= GridTolerance).OrderBy(l => l.From))
        {
            // Strokes that end before the current reach add nothing and are skipped.
            if (line.To < start - GridTolerance) continue;
            if (line.From > start + GridTolerance) return false;
            start = Math.Max(start, line.To);
            if (start >= to - GridTolerance) return true;
        }
        return false;
    }
}
