/*
 * Converts a detected table grid on a PDF page into a WordprocessingML table, and holds helpers
 * that the Word export shares: color conversion, WPF text ink measurement, image decoding and PNG
 * encoding, zip part writing and a numeric-cell test. BuildTable emits a floating table pinned to
 * the grid's first edges, with one row per grid row and one cell element for each spanning cell
 * that covers that row. Cell shading comes from filled paths, and cell text is rebuilt into
 * paragraphs from word baselines. When an OCR layout is passed, its line grouping, sizes,
 * baselines and word output replace the values read from PDF letters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Graphics.Colors;

namespace Melbera.Reader
{
    public static partial class WordExport
    {
        /// <summary>
        /// grid.X and grid.Y are read at index 0 and ^1, so each needs at least one edge. N edges
        /// give N-1 columns or rows.
        /// </summary>
        private static XElement BuildTable(Page page, TableGrid grid, OcrWordLayout? ocr = null)
        {
            // Zero-width dxa margins are used for both the table default and every cell, so each
            // paragraph's indent and spacing are measured from the cell edge itself.
            XElement Margin(string side) => new(W + side,
                new XAttribute(W + "w", 0), new XAttribute(W + "type", "dxa"));
            // Each width is the difference of two Twips edge values rather than Twips of a
            // distance, so the gridCol widths telescope to exactly the tblW value.
            XElement table = new(W + "tbl",
                new XElement(W + "tblPr",
                    new XElement(W + "tblpPr",
                        new XAttribute(W + "leftFromText", 0), new XAttribute(W + "rightFromText", 0),
                        new XAttribute(W + "topFromText", 0), new XAttribute(W + "bottomFromText", 0),
                        new XAttribute(W + "horzAnchor", "page"), new XAttribute(W + "vertAnchor", "page"),
                        new XAttribute(W + "tblpX", Twips(grid.X[0])), new XAttribute(W + "tblpY", Twips(grid.Y[0]))),
                    new XElement(W + "tblOverlap", new XAttribute(W + "val", "overlap")),
                    new XElement(W + "tblW", new XAttribute(W + "w", Twips(grid.X[^1]) - Twips(grid.X[0])), new XAttribute(W + "type", "dxa")),
                    new XElement(W + "tblInd", new XAttribute(W + "w", 0), new XAttribute(W + "type", "dxa")),
                    new XElement(W + "tblLayout", new XAttribute(W + "type", "fixed")),
                    new XElement(W + "tblCellMar", Margin("top"), Margin("left"), Margin("bottom"), Margin("right"))),
                new XElement(W + "tblGrid", Enumerable.Range(0, grid.X.Length - 1)
                    .Select(i => new XElement(W + "gridCol", new XAttribute(
                        W + "w", Twips(grid.X[i + 1]) - Twips(grid.X[i]))))));

            // Bounding boxes are computed once here for the filled paths the grid owns, not once
            // per cell. Paths without a box are dropped.
            var filled = page.Paths.Where(path => path.IsFilled && grid.Owns(path, page.Height))
                .Select(path => (path, bounds: path.GetBoundingRectangle())).Where(item => item.bounds.HasValue).ToArray();
            for (int row = 0; row < grid.Y.Length - 1; row++)
            {
                XElement r = new(W + "tr", new XElement(W + "trPr", new XElement(W + "cantSplit"),
                    new XElement(W + "trHeight", new XAttribute(W + "val",
                        Twips(grid.Y[row + 1]) - Twips(grid.Y[row])), new XAttribute(W + "hRule", "exact"))));
                // A spanning cell is visited in every row it covers, so merged rows still get a tc
                // at that cell's column position.
                foreach (TableCell cell in grid.Cells.Where(cell => cell.Row <= row && cell.Row + cell.Rows > row)
                                                     .OrderBy(cell => cell.Column))
                {
                    // x and right cover all spanned columns, and top and bottom cover all spanned
                    // rows. The borders below use only the current row's y range.
                    double x = grid.X[cell.Column], right = grid.X[cell.Column + cell.Columns];
                    double top = grid.Y[cell.Row], bottom = grid.Y[cell.Row + cell.Rows];
                    XElement p = new(W + "tcPr", new XElement(W + "tcW",
                        new XAttribute(W + "w", Twips(right) - Twips(x)), new XAttribute(W + "type", "dxa")));
                    if (cell.Columns > 1)
                        p.Add(new XElement(W + "gridSpan", new XAttribute(W + "val", cell.Columns)));
                    // A cell with Row=2 and Rows=3 is emitted in rows 2, 3 and 4: "restart" in row
                    // 2, then "continue" in rows 3 and 4.
                    if (cell.Rows > 1)
                        p.Add(new XElement(W + "vMerge", new XAttribute(W + "val",
                            row == cell.Row ? "restart" : "continue")));
                    p.Add(new XElement(W + "tcBorders",
                        Border(grid, "top", true, grid.Y[row], x, right), Border(grid, "left", false, x, grid.Y[row], grid.Y[row + 1]),
                        Border(grid, "bottom", true, grid.Y[row + 1], x, right), Border(grid, "right", false, right, grid.Y[row], grid.Y[row + 1])));
                    var background = filled.Where(item =>
                    {
                        PdfRectangle box = item.bounds!.Value;
                        // Grid y grows downward from the page top, while PDF bounds grow upward.
                        // With a page height of 792, top=100 and bottom=140, the cell centre maps
                        // to y=672.
                        double y = page.Height - (top + bottom) / 2;
                        return box.Left <= (x + right) / 2 && box.Right >= (x + right) / 2 &&
                               box.Bottom <= y && box.Top >= y;
                    }).OrderBy(item => item.bounds!.Value.Area).FirstOrDefault().path?.FillColor;
                    if (background is not null)
                    {
                        try
                        {
                            // Colors that ToRGBValues cannot convert throw NotSupportedException,
                            // and the cell is then left unshaded. A component of 0.5 becomes
                            // Math.Round(127.5)=128, which is written as "80".
                            var (red, green, blue) = background.ToRGBValues();
                            string fill = string.Concat(new[] { red, green, blue }.Select(
                                value => ((int)Math.Clamp(Math.Round(value * 255), 0, 255)).ToString("X2")));
                            p.Add(new XElement(W + "shd", new XAttribute(W + "val", "clear"), new XAttribute(W + "fill", fill)));
                        }
                        catch (NotSupportedException) { }
                    }
                    p.Add(new XElement(W + "noWrap"), new XElement(W + "tcMar",
                        Margin("top"), Margin("left"), Margin("bottom"), Margin("right")),
                        new XElement(W + "vAlign", new XAttribute(W + "val", "top")));

                    XElement td = new(W + "tc", p);
                    // baseline tracks, in top-down page units, where the previous paragraph ended.
                    // It starts at the cell top, so the first spacing-before is measured from the
                    // cell edge.
                    double baseline = top;
                    // Text is written only in a merged cell's first row. Continuation cells fall
                    // through to the empty paragraph below.
                    if (row == cell.Row)
                    {
                        List<List<Word>> lines = [];
                        // Words are taken from the top of the page down (PDF baseline y falling).
                        // A word joins the last line when its average baseline is within 2 units
                        // of that line's first word; otherwise it starts a new line.
                        foreach (Word word in cell.Words.OrderByDescending(word => word.Letters.Average(letter => letter.StartBaseLine.Y)))
                        {
                            List<Word>? current = lines.LastOrDefault();
                            if (current is null || Math.Abs(current[0].Letters.Average(letter => letter.StartBaseLine.Y) -
                                                            word.Letters.Average(letter => letter.StartBaseLine.Y)) > 2)
                                lines.Add([word]);
                            else
                                current.Add(word);
                        }
                        // With OCR, the baseline grouping above is discarded and
                        // OcrWordLayout.Lines decides the lines.
                        if (ocr != null) lines = OcrWordLayout.Lines(cell.Words);
                        foreach (List<Word> line in lines)
                        {
                            double font = ocr == null
                                ? line.SelectMany(word => word.Letters).Max(letter => letter.PointSize)
                                : line.Max(ocr.Size);
                            // The baseline is turned into a top-down position and raised by 0.95
                            // of the font size. Example: page 792, baseline 700 and font 10 give
                            // 82.5. After a previous end of 70, that means 12.5 units of spacing
                            // before.
                            double baselineY = (ocr == null
                                ? page.Height - line.SelectMany(word => word.Letters).Average(letter => letter.StartBaseLine.Y)
                                : ocr.BaselineFromTop(line, page.Height)) - font * .95;
                            XElement para = new(W + "p", new XElement(W + "pPr",
                                new XElement(W + "spacing", new XAttribute(W + "before", Twips(Math.Max(0, baselineY - baseline))),
                                    new XAttribute(W + "after", 0), new XAttribute(W + "line", Twips(font * 1.2)),
                                    new XAttribute(W + "lineRule", "exact")),
                                new XElement(W + "ind", new XAttribute(W + "left", Twips(Math.Max(0, line.Min(word => word.BoundingBox.Left) - x)))),
                                new XElement(W + "rPr", new XElement(W + "sz", new XAttribute(W + "val", (int)Math.Round(font * 2))))));
                            if (ocr == null) AppendWords(para, line);
                            else ocr.AppendWords(para, line);
                            td.Add(para);
                            // Taking the maximum keeps the tracker from moving upward when lines
                            // overlap; in that case the next spacing clamps to zero.
                            baseline = Math.Max(baseline, baselineY) + font * 1.2;
                        }
                    }
                    // Every tc must contain at least one paragraph, so empty and continuation
                    // cells get a minimal one.
                    if (!td.Elements(W + "p").Any()) td.Add(new XElement(W + "p", TinyParagraphProperties()));
                    r.Add(td);
                }
                table.Add(r);
            }
            return table;
        }
        private sealed partial class OcrWordLayout
        {
            /// <summary>
            /// Words found in graphics are excluded from the text output.
            /// </summary>
            public bool Keep(Word word) => !graphics.Contains(word);
            public IEnumerable<Rule> Rules(Page page) => images.Values.SelectMany(image => image.Rules(page.Height));
            /// <summary>
            /// Words without a recorded style fall back to their largest letter point size.
            /// </summary>
            public double Size(Word word) => styles.TryGetValue(word, out Appearance? style)
                ? style.Size : word.Letters.Max(letter => letter.PointSize);
            /// <summary>
            /// Styled words place the baseline at the ink top plus TopToBaseline; the other words
            /// use their average letter baseline. All values are measured from the page top, and
            /// the median resists outliers.
            /// </summary>
            public double BaselineFromTop(IEnumerable<Word> words, double pageHeight) => Median(words.Select(word =>
                styles.TryGetValue(word, out Appearance? style)
                    ? pageHeight - style.InkBounds.Top + style.TopToBaseline
                    : pageHeight - word.Letters.Average(letter => letter.StartBaseLine.Y)));
            private static double Median(IEnumerable<double> values)
            {
                double[] items = values.Order().ToArray();
                // For an even count this picks the lower middle value: [3,5,8,9] gives 5. An empty
                // input gives 0.
                return items.Length == 0 ? 0 : items[(items.Length - 1) / 2];
            }
        }
        /// <summary>
        /// Keys are installed font names stripped to uppercase letters and digits, so "Times New
        /// Roman" keys as "TIMESNEWROMAN". If two names collapse to one key, the first is kept. The
        /// lookup is built on first use.
        /// </summary>
        private static readonly Lazy<Dictionary<string, string>> FontFamilies = new(() =>
            InstalledFontNames().GroupBy(font => System.Text.RegularExpressions.Regex.Replace(
                font, "[^A-Za-z0-9]", "").ToUpperInvariant())
                .ToDictionary(group => group.Key, group => group.First()));
        private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        private static readonly XNamespace P = "http://schemas.openxmlformats.org/drawingml/2006/picture";
        private static readonly XNamespace D = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
        /// <summary>
        /// Returns null both for a null color and for a color that cannot be converted to RGB.
        /// </summary>
        internal static Brush? ToBrush(IColor? color)
        {
            if (color is null) return null;
            try
            {
                (double r, double g, double b) = color.ToRGBValues();
                return new SolidColorBrush(Color.FromRgb(
                    (byte)Math.Clamp(Math.Round(r * 255), 0, 255),
                    (byte)Math.Clamp(Math.Round(g * 255), 0, 255),
                    (byte)Math.Clamp(Math.Round(b * 255), 0, 255)));
            }
            catch (NotSupportedException)
            {
                return null;
            }
        }

        /// <summary>
        /// Width and Height are the glyph outline bounds, and Advance is the layout width. Baseline
        /// is the distance from the ink top down to the baseline. Ink is the share of the box
        /// covered by outline area, computed only when measureDensity is set, with the denominator
        /// kept at 1 or more.
        /// </summary>
        private static (double Width, double Height, double Advance, double Baseline, double Ink)
            MeasureInk(string value, double size, bool bold = false, bool measureDensity = false)
        {
            FormattedText formatted = new(value, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Arial"), FontStyles.Normal,
                    bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
                size, Brushes.Black, 1.0);
            var geometry = formatted.BuildGeometry(new Point(0, 0));
            Rect box = geometry.Bounds;
            // Text with no outline, such as spaces, reports only its advance.
            if (box.IsEmpty) return (0, 0, formatted.Width, 0, 0);
            return (box.Width, box.Height, formatted.Width, formatted.Baseline - box.Top,
                measureDensity ? geometry.GetArea() / Math.Max(1, box.Width * box.Height) : 0);
        }
        private static (byte[] Pixels, int Width, int Height)? DecodeWordImage(byte[] bytes)
        {
            using MemoryStream stream = new(bytes);
            // OnLoad caching decodes everything now, so the stream can be disposed when the method
            // returns.
            BitmapFrame image = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            // Images above 40 million pixels return null; 8000x6000 (48 million) is rejected.
            if ((long)image.PixelWidth * image.PixelHeight > 40_000_000) return null;
            FormatConvertedBitmap bgra = new(image, PixelFormats.Bgra32, null, 0);
            // checked makes a byte count that overflows int throw instead of wrapping.
            byte[] pixels = new byte[checked(image.PixelWidth * image.PixelHeight * 4)];
            bgra.CopyPixels(pixels, image.PixelWidth * 4, 0);
            return (pixels, image.PixelWidth, image.PixelHeight);
        }
        private static byte[] EncodeWordImage(byte[] pixels, int width, int height)
        {
            // pixels must hold width*height*4 BGRA bytes; the stride is width*4 and the PNG is
            // tagged at 96 DPI.
            BitmapSource image = BitmapSource.Create(width, height, 96, 96,
                PixelFormats.Bgra32, null, pixels, width * 4);
            PngBitmapEncoder encoder = new();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using MemoryStream output = new();
            encoder.Save(output);
            return output.ToArray();
        }

        /// <summary>
        /// Writes root as a new XML part named name into saved's zip archive.
        /// </summary>
        private static void Add(string name, XElement root, ref Saved saved)
        {
            using Stream s = saved.zip.CreateEntry(name).Open();
            new XDocument(root).Save(s);
        }
        internal static bool IsNumericTableCell(Word[] cell)
        {
            string value = string.Join(" ", cell.Select(w => w.Text));
            // The cell passes only if it holds nothing but whitespace, €, $, £, signs,
            // parentheses, digits, dots, commas and percent, plus at least one digit. "(1,234.50)"
            // passes, "--" fails, and an empty cell fails because the pattern needs a character.
            return System.Text.RegularExpressions.Regex.IsMatch(value, @"^[\s€$£+\-()\d.,%]+$") &&
                   cell.Any(w => w.Text.Any(char.IsDigit));
        }
    }
}
