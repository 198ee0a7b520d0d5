/*
 * Builds a .docx that reproduces each PDF page as a full-page PNG image, and reads table text from
 * a selected area of a page. WriteFaithfulAsync renders the pages of a PDF snapshot and passes
 * them to WriteFaithfulPackageAsync. That method writes each image into the zip as soon as it is
 * rendered and anchors it at the page origin, behind text, inside a paragraph about one point
 * tall. Each page gets its own margin-free section sized to match it. ReadTable picks words by
 * their centroid in the visible area, matches them to a ruled grid from FindTables, and infers the
 * layout when no grid fits. The remaining helpers compare horizontal and vertical rules using
 * GridTolerance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics;

namespace Melbera.Reader;

public static partial class WordExport
{
    /// <summary>
    /// Builds the section properties for one page: a next-page break, a page size passed through
    /// Twips, and margins, header, footer and gutter all set to zero, so that an image anchored at
    /// 0,0 covers the whole page. Sizes are in points. Any side outside 72 to 1584 (one to 22
    /// inches) throws before any XML is built, and the caller checks each page before rendering it.
    /// </summary>
    static XElement Section(double width, double height)
    {
        if (width < 72 || height < 72 || width > 1584 || height > 1584)
            throw new InvalidOperationException("Questo formato pagina non è supportato dall’esportazione Word (da 2,54 a 55,88 cm per lato). Esporta in PDF per conservarlo.");

        return new(W + "sectPr", new XElement(W + "type",
                   new XAttribute(W + "val", "nextPage")),
            new XElement(W + "pgSz", new XAttribute(W + "w", Twips(width)), new XAttribute(W + "h", Twips(height))),
            new XElement(W + "pgMar",
                new XAttribute(W + "top", 0), new XAttribute(W + "right", 0), new XAttribute(W + "bottom", 0),
                new XAttribute(W + "left", 0), new XAttribute(W + "header", 0), new XAttribute(W + "footer", 0),
                new XAttribute(W + "gutter", 0)));
    }
    /// <summary>
    /// Shrinks a carrier paragraph to about one point: exact line spacing of 20 twentieths of a
    /// point, a mark font of 2 half-points, and no space before or after. This keeps paragraphs
    /// that hold only an anchor or a section break from pushing content onto an extra page.
    /// </summary>
    static XElement TinyParagraphProperties() => new(W + "pPr",
        new XElement(W + "spacing", new XAttribute(W + "before", 0), new XAttribute(W + "after", 0),
            new XAttribute(W + "line", 20), new XAttribute(W + "lineRule", "exact")),
        new XElement(W + "rPr", new XElement(W + "sz", new XAttribute(W + "val", 2))));
    /// <summary>
    /// Ends a section the WordprocessingML way, by placing the sectPr inside a paragraph's pPr. The
    /// section it closes is the one that contains the preceding paragraphs.
    /// </summary>
    static XElement SectionBreak(XElement section)
    {
        var paragraphMark = TinyParagraphProperties();
        paragraphMark.Add(section);
        return new(W + "p", paragraphMark);
    }
    /// <summary>
    /// The anchor's page-relative position, not this paragraph's place in the flow, decides where
    /// the image appears.
    /// </summary>
    static XElement AnchorParagraph(XElement anchor) => new(W + "p",
        TinyParagraphProperties(),
        new XElement(W + "r", new XElement(W + "drawing", anchor)));
    /// <summary>
    /// x and y are points, converted to EMUs at 12700 per point, while cx and cy arrive already in
    /// EMUs. relativeHeight grows by 65536 per id, so higher ids stack above lower ones, and it is
    /// capped at uint.MaxValue. wrapNone keeps the image from displacing text.
    /// </summary>
    static XElement Anchor(int id, double x, double y, long cx, long cy, XElement graphic, bool behindText = true) => new(D + "anchor",
        new XAttribute("distT", 0), new XAttribute("distB", 0), new XAttribute("distL", 0), new XAttribute("distR", 0),
        new XAttribute("simplePos", 0), new XAttribute("relativeHeight", Math.Min((long)id * 65536, uint.MaxValue)),
        new XAttribute("behindDoc", behindText ? 1 : 0), new XAttribute("locked", 0), new XAttribute("layoutInCell", 1),
        new XAttribute("allowOverlap", 1),
        new XElement(D + "simplePos", new XAttribute("x", 0), new XAttribute("y", 0)),
        new XElement(D + "positionH", new XAttribute("relativeFrom", "page"), new XElement(D + "posOffset", (long)Math.Round(x * 12700))),
        new XElement(D + "positionV", new XAttribute("relativeFrom", "page"), new XElement(D + "posOffset", (long)Math.Round(y * 12700))),
        new XElement(D + "extent", new XAttribute("cx", cx), new XAttribute("cy", cy)),
        new XElement(D + "wrapNone"), new XElement(D + "docPr",
            new XAttribute("id", id), new XAttribute("name", $"Pagina o immagine {id}")),
        new XElement(D + "cNvGraphicFramePr"),
        graphic);

    public static async Task WriteFaithfulAsync(byte[] snapshot, string destination)
    {
        // Runs first, so the permission demand happens before the snapshot is rasterised or the
        // destination file is created.
        PdfPermissions.DemandContentCopy(snapshot);
        using var raster = await PdfRasterDocument.OpenAsync(snapshot);
        await WriteFaithfulPackageAsync(destination, raster.PageCount, raster.PageSize, async index =>
        {
            // Renders at 300 DPI, then encodes the bitmap to PNG in memory and returns the bytes
            // for the package writer.
            var bitmap = await raster.RenderAtDpiAsync(index, 300, 4096, 16_777_216);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            return stream.ToArray();
        });
    }

    /// <summary>
    /// pageSize and renderPage are called once per page, in index order. Each PNG is stored as
    /// word/media/pageN.png with relationship id pageN, where N is index + 1. The document,
    /// relationship, content-type and settings parts are written only after the loop, because body
    /// and rels build up page by page.
    /// </summary>
    public static async Task WriteFaithfulPackageAsync(string destination, int pageCount,
        Func<int, (double Width, double Height)> pageSize, Func<int, Task<byte[]>> renderPage)
    {
        using var package = ZipFile.Open(destination, ZipArchiveMode.Create);
        var body = new XElement(W + "body");
        XNamespace relationships = "http://schemas.openxmlformats.org/package/2006/relationships";
        var rels = new XElement(relationships + "Relationships");
        for (var index = 0; index < pageCount; index++)
        {
            var size = pageSize(index);
            // Scales the reported size by 0.75 into the points that Section expects; for example,
            // 816 by 1056 becomes 612 by 792.
            var width = size.Width * .75;
            var height = size.Height * .75;
            var section = Section(width, height);
            var id = index + 1;
            var name = $"page{id}";
            var png = await renderPage(index);
            // Each entry stream is disposed before the next entry is created, which a ZipArchive
            // in Create mode requires.
            using (var output = package.CreateEntry($"word/media/{name}.png", System.IO.Compression.CompressionLevel.Fastest).Open())
                output.Write(png);
            rels.Add(new XElement(relationships + "Relationship", new XAttribute("Id", name), new XAttribute("Type", R.NamespaceName + "/image"),
                new XAttribute("Target", $"media/{name}.png")));
            // Extent of the full page in EMUs: a width of 612 points gives 612 × 12700 =
            // 7,772,400.
            var cx = (long)Math.Round(width * 12700);
            var cy = (long)Math.Round(height * 12700);
            // r:embed uses the same name as the relationship Id added above. stretch with fillRect
            // scales the image to the extent whatever its pixel size.
            var image = new XElement(P + "pic",
                new XElement(P + "nvPicPr", new XElement(P + "cNvPr", new XAttribute("id", id), new XAttribute("name", name)),
                new XElement(P + "cNvPicPr", new XElement(A + "picLocks", new XAttribute("noChangeAspect", 1)))),
                new XElement(P + "blipFill", new XElement(A + "blip", new XAttribute(R + "embed", name)),
                new XElement(A + "stretch", new XElement(A + "fillRect"))),
                new XElement(P + "spPr", new XElement(A + "xfrm",
                    new XElement(A + "off", new XAttribute("x", 0), new XAttribute("y", 0)),
                    new XElement(A + "ext", new XAttribute("cx", cx), new XAttribute("cy", cy))),
                    new XElement(A + "prstGeom", new XAttribute("prst", "rect"), new XElement(A + "avLst"))));
            var graphic = new XElement(A + "graphic",
                new XElement(A + "graphicData", new XAttribute("uri", P.NamespaceName), image));
            body.Add(AnchorParagraph(Anchor(id, 0, 0, cx, cy, graphic)));
            // Every page except the last closes its section with a section-break paragraph. The
            // last sectPr goes directly in the body, where the final section's properties belong.
            // With zero pages the body stays empty and no section is written.
            body.Add(index == pageCount - 1 ? section : SectionBreak(section));
        }
        rels.Add(new XElement(relationships + "Relationship", new XAttribute("Id", "settings"), new XAttribute("Type", R.NamespaceName + "/settings"),
            new XAttribute("Target", "settings.xml")));

        XNamespace types = "http://schemas.openxmlformats.org/package/2006/content-types";
        void Write(string path, XElement part)
        {
            using var output = package.CreateEntry(path, System.IO.Compression.CompressionLevel.Fastest).Open();
            part.Save(output);
        }
        // Content types are given by extension defaults for rels and png parts, plus explicit
        // overrides for the document and settings parts.
        Write("[Content_Types].xml", new XElement(types + "Types",
            new XElement(types + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
            new XElement(types + "Default", new XAttribute("Extension", "png"), new XAttribute("ContentType", "image/png")),
            new XElement(types + "Override", new XAttribute("PartName", "/word/document.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml")),
            new XElement(types + "Override", new XAttribute("PartName", "/word/settings.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.wordprocessingml.settings+xml"))));
        Write("_rels/.rels", new XElement(relationships + "Relationships", new XElement(relationships + "Relationship", new XAttribute("Id", "document"),
            new XAttribute("Type", R.NamespaceName + "/officeDocument"), new XAttribute("Target", "word/document.xml"))));
        Write("word/document.xml", new XElement(W + "document",
            new XAttribute(XNamespace.Xmlns + "w", W), new XAttribute(XNamespace.Xmlns + "r", R),
            new XAttribute(XNamespace.Xmlns + "a", A), new XAttribute(XNamespace.Xmlns + "pic", P),
            new XAttribute(XNamespace.Xmlns + "wp", D), body));
        Write("word/_rels/document.xml.rels", rels);
        // doNotAutoCompressPictures stops the 300 DPI page images from being downsampled when the
        // document is saved.
        Write("word/settings.xml", new XElement(W + "settings", new XElement(W + "doNotAutoCompressPictures")));
    }

    /// <summary>
    /// Works only on words whose bounding-box centroid, mapped to top-left visible coordinates
    /// through visibleSize and rotation, lies inside area. If no word qualifies, the result is
    /// empty and flagged false. If no grid from FindTables has at least two cells intersecting a
    /// selected word, rows and columns are inferred from word positions. Otherwise the result is
    /// flagged true and its cells come from that grid.
    /// </summary>
    public static TableText ReadTable(UglyToad.PdfPig.Content.Page page, PageTextBounds area, (double Width, double Height) visibleSize, int rotation = 0)
    {
        var words = PdfText.Words(page).Where(w => !string.IsNullOrWhiteSpace(w.Text)).ToArray();
        var selected = words.Where(w => area.Contains(PageImageSurface.TopLeftPoint(w.BoundingBox.Centroid, visibleSize, rotation))).ToArray();
        if (selected.Length == 0) return new TableText([], false);
        var grid = FindTables(page, words).FirstOrDefault(g => g.Cells.Count(c => selected.Any(word => PageImageSurface.TopLeftBounds(word.BoundingBox, visibleSize, rotation).Intersects(new PageTextBounds(g.X[c.Column], g.Y[c.Row], g.X[c.Column + c.Columns], g.Y[c.Row + c.Rows])))) >= 2);
        if (grid is null) return TableText.Infer(selected.Select(word => new PositionedText(PageImageSurface.TopLeftBounds(word.BoundingBox, visibleSize, rotation), word.Text, word.BoundingBox.Left)));
        // Splits the grid into elementary cells, one for each adjacent pair of X lines and of Y
        // lines, ignoring spans. Their edges are then merged into sorted coordinates by
        // Coordinates.
        var cellBounds = Enumerable.Range(0, grid.Y.Length - 1)
            .SelectMany(row => Enumerable.Range(0, grid.X.Length - 1).Select(column => new PageTextBounds(grid.X[column], grid.Y[row], grid.X[column + 1], grid.Y[row + 1])))
            .ToArray();
        var xs = Coordinates(cellBounds.SelectMany(b => new[] { b.Left, b.Right }));
        var ys = Coordinates(cellBounds.SelectMany(b => new[] { b.Top, b.Bottom }));
        // Keeps only the column and row intervals that fully contain at least one selected word,
        // within GridTolerance, so the output is trimmed to the part of the table inside the
        // selection.
        var cols = Enumerable.Range(0, xs.Length - 1).Where(column => selected.Any(word => { var b = PageImageSurface.TopLeftBounds(word.BoundingBox, visibleSize, rotation); return b.Left >= xs[column] - GridTolerance && b.Right <= xs[column + 1] + GridTolerance; })).ToArray();
        var rows = Enumerable.Range(0, ys.Length - 1).Where(row => selected.Any(word => { var b = PageImageSurface.TopLeftBounds(word.BoundingBox, visibleSize, rotation); return b.Top >= ys[row] - GridTolerance && b.Bottom <= ys[row + 1] + GridTolerance; })).ToArray();
        // A grid matched, but no selected word fits inside a single interval, so the result is
        // empty yet still flagged as a table.
        if (rows.Length == 0 || cols.Length == 0) return new TableText([], true);
        var output = rows.Select(_ => new string[cols.Length]).ToArray();
        foreach (var cell in grid.Cells)
        {
            var box = Bounds(grid.X[cell.Column], grid.Y[cell.Row], grid.X[cell.Column + cell.Columns] - grid.X[cell.Column], grid.Y[cell.Row + cell.Rows] - grid.Y[cell.Row]);
            // A cell spanning several intervals is placed at the first visible row and column
            // inside its span. Cells with no visible interval are dropped, and a later cell
            // landing in the same slot overwrites an earlier one.
            var visibleRow = Array.FindIndex(rows, row => ys[row] >= box.Y - GridTolerance && ys[row + 1] <= box.Y + box.Height + GridTolerance);
            var visibleColumn = Array.FindIndex(cols, column => xs[column] >= box.X - GridTolerance && xs[column + 1] <= box.X + box.Width + GridTolerance);
            if (visibleRow >= 0 && visibleColumn >= 0)
                output[visibleRow][visibleColumn] = TableText.CellText(cell.Words.Where(word => area.Contains(PageImageSurface.TopLeftPoint(word.BoundingBox.Centroid, visibleSize, rotation))).Select(word => new PositionedText(PageImageSurface.TopLeftBounds(word.BoundingBox, visibleSize, rotation), word.Text, word.BoundingBox.Left)));
        }
        return new TableText(output, true);
    }

    /// <summary>
    /// Turns the straight segments of a path into rules in top-down coordinates by subtracting y
    /// from height. Segments within 0.1 of level or upright are kept; curves and diagonal lines are
    /// skipped. For a height of 792, a line from (50,700) to (200,700) gives a horizontal rule from
    /// 50 to 200 at 92.
    /// </summary>
    static IEnumerable<Rule> PathRules(PdfPath path, double height)
    {
        foreach (var subPath in path)
        {
            foreach (var command in subPath.Commands)
            {
                if (command is not PdfSubpath.Line line) continue;
                if (Math.Abs(line.From.Y - line.To.Y) <= .1)
                    yield return new(Math.Min(line.From.X, line.To.X), Math.Max(line.From.X, line.To.X), (height - (line.From.Y + line.To.Y) / 2), true);
                else if (Math.Abs(line.From.X - line.To.X) <= .1)
                    yield return new(height - Math.Max(line.From.Y, line.To.Y), height - Math.Min(line.From.Y, line.To.Y), (line.From.X + line.To.X) / 2, false);
            }
        }
    }
    /// <summary>
    /// Two rules of the same orientation connect when they lie on one line within GridTolerance and
    /// their spans overlap or meet within it. A horizontal and a vertical rule connect when each
    /// one's position falls within the other's span widened by GridTolerance, so touching ends
    /// count as well as crossings.
    /// </summary>
    static bool Connected(Rule a, Rule b)
    {
        if (a.Horizontal == b.Horizontal)
            return Math.Abs(a.At - b.At) <= GridTolerance && a.From <= b.To + GridTolerance && b.From <= a.To + GridTolerance;
        var horizontal = a.Horizontal ? a : b;
        var vertical = a.Horizontal ? b : a;
        return vertical.At >= horizontal.From - GridTolerance && vertical.At <= horizontal.To + GridTolerance &&
               horizontal.At >= vertical.From - GridTolerance && horizontal.At <= vertical.To + GridTolerance;
    }
    /// <summary>
    /// Sorts the values and adds each one to the current group while it stays within GridTolerance
    /// of that group's first value, not its last, so no group spans more than the tolerance. Each
    /// group is replaced by its mean. With a tolerance of 1, the values 10, 10.5 and 30 give 10.25
    /// and 30, and empty input gives an empty array.
    /// </summary>
    static double[] Coordinates(IEnumerable<double> values)
    {
        var groups = new List<List<double>>();
        foreach (var value in values.Order())
            if (groups.Count == 0 || value - groups[^1][0] > GridTolerance)
                groups.Add([value]);
            else groups[^1].Add(value);
        return groups.Select(group => group.Average()).ToArray();
    }
    /// <summary>
    /// Tells whether rules of the given orientation lying at position at, within GridTolerance,
    /// together cover from to to without a gap wider than the tolerance. Rules are walked in order
    /// of start, and start moves to the furthest end reached so far. A rule beginning past start
    /// plus the tolerance marks a gap and returns false, while reaching to minus the tolerance
    /// returns true. For 0 to 100 with a tolerance of 1, rules 0–40 and 40.5–100 cover the span.
    /// With no matching rule the result is false.
    /// </summary>
    static bool Covered(IEnumerable<Rule> lines, bool horizontal, double at, double from, double to)
    {
        var start = from;
        foreach (var line in lines.Where(l => l.Horizontal == horizontal && Math.Abs(l.At - at) <= GridTolerance).OrderBy(l => l.From))
        {
            // A rule that ends before the point reached so far adds no coverage and is skipped.
            if (line.To < start - GridTolerance) continue;
            if (line.From > start + GridTolerance) return false;
            start = Math.Max(start, line.To);
            if (start >= to - GridTolerance) return true;
        }
        return false;
    }
}
