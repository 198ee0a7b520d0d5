/*
 * Turns a detected table grid on a PDF page into a floating WordprocessingML table and supplies
 * the helpers the Word export leans on: colour conversion, writing XML parts into the zip package,
 * measuring text ink with WPF, decoding and re-encoding images as BGRA pixels and PNG, spotting
 * numeric cells and looking up installed fonts. BuildTable walks the grid row by row, places each
 * paragraph with exact spacing and indents measured from the cell's top-left corner, and for OCR
 * pages defers line grouping, sizes and baselines to OcrWordLayout.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Graphics.Colors;
using Page = UglyToad.PdfPig.Content.Page;

namespace Melbera.Reader;
public static partial class WordExport
{
    /// <summary>
    /// XML namespaces for WordprocessingML, relationships, DrawingML, pictures and Word drawing
    /// anchors.
    /// </summary>
    static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    static readonly XNamespace P = "http://schemas.openxmlformats.org/drawingml/2006/picture";
    static readonly XNamespace D = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
    /// <summary>
    /// Scales each 0..1 component to 0..255, rounding and clamping, so 0.5 becomes 128; a null
    /// colour or one whose RGB conversion is not supported yields null.
    /// </summary>
    internal static Brush? ToBrush(IColor? color)
    {
        if (color is null) return null;
        try
        {
            var rgb = color.ToRGBValues();
            return new SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)Math.Clamp(Math.Round(rgb.Item1 * 255), 0, 255), (byte)Math.Clamp(Math.Round(rgb.Item2 * 255), 0, 255), (byte)Math.Clamp(Math.Round(rgb.Item3 * 255), 0, 255)));
        }
        catch (NotSupportedException) { return null; }
    }
    /// <summary>
    /// The using disposes the entry stream before returning, which ZipArchive requires before
    /// another entry can be created.
    /// </summary>
    static void WriteXmlEntry(string name, XElement root, ref ZipPackage package) { using var s = package.Archive.CreateEntry(name).Open(); new XDocument(root).Save(s); }
    // The package WriteXmlEntry writes its part into.
    private readonly record struct ZipPackage(ZipArchive Archive);
    /// <summary>
    /// The table is anchored to the page at the grid's first X and Y, uses fixed layout and zero
    /// margins, and has one grid column per pair of adjacent X values; grid Y grows downward, so it
    /// is flipped against page.Height when compared with PDF coordinates.
    /// </summary>
    private static XElement BuildTable(Page page, TableGrid grid, OcrWordLayout? ocr = null)
    {
        // Zero-width margins keep text placement governed only by the paragraph spacing and
        // indents set below.
        XElement Margin(string side) => new(W + side, new XAttribute(W + "w", 0), new XAttribute(W + "type", "dxa"));
        var table = new XElement(W + "tbl",
            new XElement(W + "tblPr", new XElement(W + "tblpPr", new XAttribute(W + "leftFromText", 0), new XAttribute(W + "rightFromText", 0), new XAttribute(W + "topFromText", 0), new XAttribute(W + "bottomFromText", 0), new XAttribute(W + "horzAnchor", "page"), new XAttribute(W + "vertAnchor", "page"), new XAttribute(W + "tblpX", Twips(grid.X[0])), new XAttribute(W + "tblpY", Twips(grid.Y[0]))), new XElement(W + "tblOverlap", new XAttribute(W + "val", "overlap")),
                new XElement(W + "tblW", new XAttribute(W + "w", Twips(grid.X[^1]) - Twips(grid.X[0])), new XAttribute(W + "type", "dxa")), new XElement(W + "tblInd", new XAttribute(W + "w", 0), new XAttribute(W + "type", "dxa")),
                new XElement(W + "tblLayout", new XAttribute(W + "type", "fixed")), new XElement(W + "tblCellMar", Margin("top"), Margin("left"), Margin("bottom"), Margin("right"))),
            new XElement(W + "tblGrid", Enumerable.Range(0, grid.X.Length - 1).Select(i => new XElement(W + "gridCol", new XAttribute(W + "w", Twips(grid.X[i + 1]) - Twips(grid.X[i]))))));
        // Filled paths claimed by the grid and having a bounding box are gathered once, for the
        // shading lookup of every cell.
        var filledPaths = page.Paths.Where(path => path.IsFilled && grid.Owns(path, page.Height)).Select(path => (path, bounds: path.GetBoundingRectangle())).Where(item => item.bounds is not null).ToArray();
        for (var row = 0; row < grid.Y.Length - 1; row++)
        {
            var tr = new XElement(W + "tr", new XElement(W + "trPr", new XElement(W + "cantSplit"), new XElement(W + "trHeight", new XAttribute(W + "val", Twips(grid.Y[row + 1]) - Twips(grid.Y[row])), new XAttribute(W + "hRule", "exact"))));
            // Includes every cell whose row span covers this row, so a cell with Row 3 and Rows 2
            // is emitted in rows 3 and 4.
            foreach (var cell in grid.Cells.Where(cell => cell.Row <= row && cell.Row + cell.Rows > row).OrderBy(cell => cell.Column))
            {
                var x = grid.X[cell.Column]; var right = grid.X[cell.Column + cell.Columns]; var top = grid.Y[cell.Row]; var bottom = grid.Y[cell.Row + cell.Rows];
                var tcPr = new XElement(W + "tcPr", new XElement(W + "tcW", new XAttribute(W + "w", Twips(right) - Twips(x)), new XAttribute(W + "type", "dxa")));
                if (cell.Columns > 1) tcPr.Add(new XElement(W + "gridSpan", new XAttribute(W + "val", cell.Columns)));
                if (cell.Rows > 1) tcPr.Add(new XElement(W + "vMerge", new XAttribute(W + "val", row == cell.Row ? "restart" : "continue")));
                // Left and right borders use only this row's Y range, so a merged cell gets its
                // border per row segment.
                tcPr.Add(new XElement(W + "tcBorders", Border(grid, "top", true, grid.Y[row], x, right), Border(grid, "left", false, x, grid.Y[row], grid.Y[row + 1]), Border(grid, "bottom", true, grid.Y[row + 1], x, right), Border(grid, "right", false, right, grid.Y[row], grid.Y[row + 1])));
                // Shading comes from the smallest filled path containing the cell centre; for x
                // 100..200 and Y 50..70 on an 800-high page it tests point (150, 740).
                var fill = filledPaths.Where(item => item.bounds!.Value.Left <= (x + right) / 2 && item.bounds.Value.Right >= (x + right) / 2 && item.bounds.Value.Bottom <= page.Height - (top + bottom) / 2 && item.bounds.Value.Top >= page.Height - (top + bottom) / 2).OrderBy(item => item.bounds!.Value.Area).FirstOrDefault().path?.FillColor;
                if (fill is not null)
                {
                    // Rounded, clamped components become hex, so (1, 0, 0.5) gives FF0080; a
                    // colour that cannot convert leaves the cell unshaded.
                    try { var rgb = fill.ToRGBValues(); var hex = string.Concat(new[] { rgb.Item1, rgb.Item2, rgb.Item3 }.Select(value => ((int)Math.Clamp(Math.Round(value * 255), 0, 255)).ToString("X2"))); tcPr.Add(new XElement(W + "shd", new XAttribute(W + "val", "clear"), new XAttribute(W + "fill", hex))); }
                    catch (NotSupportedException) { }
                }
                tcPr.Add(new XElement(W + "noWrap"), new XElement(W + "tcMar", Margin("top"), Margin("left"), Margin("bottom"), Margin("right")), new XElement(W + "vAlign", new XAttribute(W + "val", "top")));
                var tc = new XElement(W + "tc", tcPr);
                // Tracks the distance from the page top where the previous paragraph ended,
                // beginning at the cell's top.
                var before = top;
                // Text goes only into a merged cell's first row; continuation rows stay empty.
                if (row == cell.Row)
                {
                    var lines = new List<List<Word>>();
                    // Words are taken top first, since PDF Y grows upward; a word joins the last
                    // line when its mean baseline is within 2 units of that line's first word.
                    foreach (var wordItem in cell.Words.OrderByDescending(word => word.Letters.Average(letter => letter.StartBaseLine.Y)))
                    {
                        var previous = lines.LastOrDefault(); if (previous is not null && Math.Abs(previous[0].Letters.Average(letter => letter.StartBaseLine.Y) - wordItem.Letters.Average(letter => letter.StartBaseLine.Y)) <= 2) previous.Add(wordItem); else lines.Add([wordItem]);
                    }
                    // For OCR pages this grouping is discarded and OcrWordLayout supplies the
                    // lines.
                    if (ocr is not null) lines = OcrWordLayout.Lines(cell.Words);
                    foreach (var line in lines)
                    {
                        // Line top is the baseline from the page top minus 0.95 of the size: a
                        // baseline at Y 700 on an 800-high page with size 10 gives 90.5.
                        var size = ocr is null ? line.SelectMany(word => word.Letters).Max(letter => letter.PointSize) : line.Max(ocr.Size); var lineTop = (ocr is null ? page.Height - line.SelectMany(word => word.Letters).Average(letter => letter.StartBaseLine.Y) : ocr.BaselineFromTop(line, page.Height)) - size * .95;
                        // Space before is the gap from the previous line, never negative; line
                        // height is exactly 1.2 times the size, the indent is measured from the
                        // cell's left edge, and sz is in half points, so 10 pt gives 20.
                        var para = new XElement(W + "p", new XElement(W + "pPr", new XElement(W + "spacing", new XAttribute(W + "before", Twips(Math.Max(0, lineTop - before))), new XAttribute(W + "after", 0), new XAttribute(W + "line", Twips(size * 1.2)), new XAttribute(W + "lineRule", "exact")), new XElement(W + "ind", new XAttribute(W + "left", Twips(Math.Max(0, line.Min(word => word.BoundingBox.Left) - x)))), new XElement(W + "rPr", new XElement(W + "sz", new XAttribute(W + "val", (int)Math.Round(size * 2))))));
                        if (ocr is null) AppendWords(para, line); else ocr.AppendWords(para, line);
                        // Continuing the example, before becomes 90.5 plus 12, which is 102.5.
                        tc.Add(para); before = Math.Max(before, lineTop) + size * 1.2;
                    }
                }
                // Every cell must contain a paragraph, so empty and continuation cells get a
                // placeholder.
                if (!tc.Elements(W + "p").Any()) tc.Add(new XElement(W + "p", TinyParagraphProperties())); tr.Add(tc);
            }
            table.Add(tr);
        }
        return table;
    }
    private sealed partial class OcrWordLayout
    {
        /// <summary>
        /// A word is kept unless it belongs to the graphics set.
        /// </summary>
        public bool Keep(Word word) => !graphics.Contains(word);
        public IEnumerable<Rule> Rules(Page page) => images.Values.SelectMany(image => image.Rules(page.Height));
        public double Size(Word word) => styles.TryGetValue(word, out var style) ? style.Size : word.Letters.Max(l => l.PointSize);
        /// <summary>
        /// Takes the median over words, using the style's ink top plus its top-to-baseline distance
        /// when one is known and the mean letter baseline otherwise.
        /// </summary>
        public double BaselineFromTop(IEnumerable<Word> words, double pageHeight) => Median(words.Select(word => styles.TryGetValue(word, out var style) ? pageHeight - style.InkBounds.Top + style.TopToBaseline : pageHeight - word.Letters.Average(l => l.StartBaseLine.Y)));
        /// <summary>
        /// Returns the lower middle value for even counts, so 1, 2, 3, 4 gives 2; an empty sequence
        /// gives 0.
        /// </summary>
        private static double Median(IEnumerable<double> values) { var sorted = values.Order().ToArray(); return sorted.Length == 0 ? 0 : sorted[(sorted.Length - 1) / 2]; }
    }

    /// <summary>
    /// Lays the text out in Arial at one pixel per DIP; width, height and top-to-baseline come from
    /// the ink geometry, advance from the layout width, and density is filled area over ink-box
    /// area.
    /// </summary>
    private static (double Width, double Height, double Advance, double TopToBaseline, double Density) MeasureInk(string value, double size, bool bold = false, bool measureDensity = false)
    {
        var text = new FormattedText(
            value,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Arial"), FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
            size,
            Brushes.Black,
            1);
        var geometry = text.BuildGeometry(new Point());
        var ink = geometry.Bounds;
        // Ink-less text such as spaces still reports its advance.
        if (ink.IsEmpty) return (0, 0, text.Width, 0, 0);
        return (ink.Width, ink.Height, text.Width, text.Baseline - ink.Top, measureDensity ? geometry.GetArea() / Math.Max(1, ink.Width * ink.Height) : 0);
    }

    /// <summary>
    /// Decodes fully on load so the stream can be disposed, rejects images over 40 million pixels
    /// with null, and returns tightly packed BGRA rows of width times 4 bytes.
    /// </summary>
    private static (byte[] Bytes, int Width, int Height)? DecodeWordImage(byte[] bytes)
    {
        using var input = new MemoryStream(bytes);
        var source = BitmapFrame.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        if ((long)source.PixelWidth * source.PixelHeight > 40_000_000) return null;
        var image = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var pixels = new byte[checked(source.PixelWidth * source.PixelHeight * 4)];
        image.CopyPixels(pixels, source.PixelWidth * 4, 0);
        return (pixels, source.PixelWidth, source.PixelHeight);
    }

    /// <summary>
    /// Expects width times height times 4 BGRA bytes and returns them as a 96 DPI PNG.
    /// </summary>
    private static byte[] EncodeWordImage(byte[] pixels, int width, int height)
    {
        var source = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }

    /// <summary>
    /// True when the joined text holds only spaces, currency signs, signs, parentheses, digits,
    /// separators and percent, plus at least one digit: "(1,234.50)" passes, "-" and "12 kg" fail.
    /// </summary>
    internal static bool IsNumericCell(Word[] cell) => Regex.IsMatch(string.Join(" ", cell.Select(w => w.Text)), @"^[\s€$£+\-()\d.,%]+$") && cell.Any(w => w.Text.Any(char.IsDigit));
    /// <summary>
    /// Keys are names stripped to uppercase letters and digits, so "Times New Roman" maps from
    /// "TIMESNEWROMAN"; the first name per key wins.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> FontFamilies = new(() => InstalledFontNames().GroupBy(font => Regex.Replace(font, "[^A-Za-z0-9]", "").ToUpperInvariant()).ToDictionary(group => group.Key, group => group.First()));
}
