/*
 * Rebuilds the invisible OCR text of a scanned page as visible, styled text. It keeps unrotated
 * words with render mode Neither that sit over a page image, and measures each word's ink in the
 * decoded bitmap to estimate font size, colour and boldness. Words whose ink looks like drawing
 * rather than lettering become graphics. The rest are grouped into lines that share one size and
 * weight. Create must run first, because AppendWords and CleanImage read the styles and images
 * dictionaries it fills. The caller's nextId counter supplies a distinct fitText id for each
 * styled word.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Geometry;
using Page = UglyToad.PdfPig.Content.Page;
using TextRenderingMode = UglyToad.PdfPig.Core.TextRenderingMode;

namespace Melbera.Reader;

public static partial class WordExport {
    private sealed partial class OcrWordLayout {
        /// <summary>
        /// Words kept as text, with their measured appearance. Reclassified words are removed, and
        /// only the remaining keys get styled runs or have their ink erased.
        /// </summary>
        private readonly Dictionary<Word, Appearance> styles = [];
        /// <summary>
        /// Keyed by reference identity, so CleanImage finds a bitmap only when given the same
        /// IPdfImage instance that Create opened.
        /// </summary>
        private readonly Dictionary<IPdfImage, OcrBitmap> images = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Words judged to be drawn marks. They are never erased from the bitmap, so they stay
        /// visible in the image.
        /// </summary>
        private readonly HashSet<Word> graphics = [];
        /// <summary>
        /// Mutable on purpose: Create overwrites Size, Bold and TopToBaseline once per line after
        /// the per-word estimate.
        /// </summary>
        private sealed class Appearance {
            public required double Size;
            public required double TopToBaseline;
            public required string Color;
            public required bool Bold;
            public required int Id;
            /// <summary>
            /// Density is the measured ink share in the word box; ExpectedDensity is the ink share
            /// of the same text set at 12 points by MeasureInk.
            /// </summary>
            public required double Density;
            public required double ExpectedDensity;
            public required PdfRectangle InkBounds;
        }

        /// <summary>
        /// Returns null when there are no selected words, when PdfText.HasOcr rejects the page, or
        /// when no image under a selected word opens. nextId advances for every word styled,
        /// including words later moved to graphics.
        /// </summary>
        public static OcrWordLayout? Create(Page page, Word[] words, IPdfImage[] sourceImages, ref int nextId) {
            var selected = words.Where(word =>
                word.Letters.All(letter => letter.RenderingMode == TextRenderingMode.Neither) &&
                Math.Abs(word.BoundingBox.Rotation) < 1).ToArray();
            if (selected.Length == 0 || !PdfText.HasOcr(page)) return null;
            var layout = new OcrWordLayout();
            foreach (var image in sourceImages) {
                // An image is decoded only if at least one selected word's centre lies inside it;
                // Open can still reject it.
                if (selected.Any(word => image.Bounds.Contains(word.BoundingBox.Centroid)))
                    if (OcrBitmap.Open(image) is { } bitmap) layout.images[image] = bitmap;
            }
            if (layout.images.Count == 0) return null;
            foreach (var word in selected) {
                // When images overlap, the first opened image containing the word's centre is
                // used.
                var image = layout.images.Values.FirstOrDefault(candidate => candidate.Source.Bounds.Contains(word.BoundingBox.Centroid));
                if (image is null) continue;
                var analysis = image.Analyze(word.BoundingBox);
                // The text is measured at 12 points as a reference scale. For example, ink 18
                // units tall against a measured height of 9 gives 18 × 12 / 9 = 24 points, clamped
                // to the range 3 to 96.
                var measured = MeasureInk(word.Text, 12, false, true);
                if (measured.Height < 0.1 || measured.Width < 0.1) continue;
                var expectedDensity = measured.Density;
                // The density cutoff is the smaller of 0.07 and 35% of the expected value. With an
                // expected density of 0.3, 35% is 0.105, so the cutoff stays 0.07.
                if (!analysis.Bounded || analysis.Density < Math.Min(0.07, expectedDensity * 0.35)) { layout.graphics.Add(word); continue; }
                var inkSize = Math.Clamp(analysis.InkBounds.Height * 12 / measured.Height, 3, 96);
                layout.styles[word] = new Appearance { Size = inkSize, TopToBaseline = 0, Color = analysis.Color, Bold = analysis.Density > expectedDensity * 1.45, Id = nextId++, Density = analysis.Density, ExpectedDensity = expectedDensity, InkBounds = analysis.InkBounds };
            }
            // A page-wide median of word sizes, taken once before any removals and reused as the
            // reference in every later test.
            var median = Median(layout.styles.Values.Select(style => style.Size));
            foreach (var word in layout.styles.Keys.ToArray()) {
                var style = layout.styles[word];
                // thin marks faint ink; glyphDrawn marks very large, light ink (median 10, size
                // 20, density under 65% of expected); glyphSmall marks a small size in a box over
                // 1.8 times the text's advance.
                var thin = style.Density < 0.22 && style.Density < style.ExpectedDensity * 0.65;
                var glyphDrawn = style.Size > median * 1.8 && style.Density < style.ExpectedDensity * 0.65;
                var glyphSmall = style.Size < median * 0.65 && word.BoundingBox.Width > MeasureInk(word.Text, style.Size, false, false).Advance * 1.8;
                if (!thin && !glyphDrawn && !glyphSmall) continue;
                layout.graphics.Add(word);
                layout.styles.Remove(word);
            }
            // Each graphic taller than the median takes in short words (three characters or fewer)
            // within its height ±2 and within 80 units to either side.
            foreach (var graphic in layout.graphics.Where(word => word.BoundingBox.Height > median).ToArray()) {
                foreach (var word in layout.styles.Keys.Where(word =>
                    word.Text.Length <= 3 &&
                    word.BoundingBox.Centroid.Y >= graphic.BoundingBox.Bottom - 2 &&
                    word.BoundingBox.Centroid.Y <= graphic.BoundingBox.Top + 2 &&
                    word.BoundingBox.Left < graphic.BoundingBox.Right + 80 &&
                    word.BoundingBox.Right > graphic.BoundingBox.Left - 80).ToArray()) {
                    layout.graphics.Add(word);
                    layout.styles.Remove(word);
                }
            }
            var lines = new List<List<Word>>();
            // A row splits into separate segments wherever the gap between words exceeds max(40, 4
            // × median); with a median of 12 that gap is 48.
            foreach (var row in Lines(layout.styles.Keys)) {
                List<Word>? segment = null;
                foreach (var word in row.OrderBy(word => word.BoundingBox.Left)) {
                    if (segment is null || word.BoundingBox.Left - segment[^1].BoundingBox.Right > Math.Max(40, median * 4)) {
                        segment = [];
                        lines.Add(segment);
                    }
                    segment.Add(word);
                }
            }
            foreach (var line in lines) {
                // Sparse segments (three words or fewer) lose short words under 70% of the median
                // size. The segment is then pruned of every word no longer styled.
                foreach (var speck in line.Where(word =>
                    word.Text.Length <= 3 && line.Count <= 3 &&
                    layout.styles[word].Size < median * .7).ToArray()) {
                    layout.graphics.Add(speck); layout.styles.Remove(speck);
                }
                line.RemoveAll(word => !layout.styles.ContainsKey(word));
                if (line.Count == 0) continue;
                // The line's median size, rounded to the nearest half point and kept at least 3:
                // 11.3 becomes 23 / 2 = 11.5.
                var size = Math.Max(3, Math.Round(Median(line.Select(word => layout.styles[word].Size)) * 2) / 2);
                // Line boldness replaces the per-word 1.45 test with a median density ratio above
                // 1.6. The divisor is floored at 0.01.
                var bold = Median(line.Select(word =>
                    layout.styles[word].Density / Math.Max(0.01, layout.styles[word].ExpectedDensity))) > 1.6;
                foreach (var word in line) {
                    var style = layout.styles[word];
                    style.Size = size; style.Bold = bold;
                    // The baseline offset is measured with the final line size and weight, so it
                    // matches the run that AppendWords writes.
                    style.TopToBaseline = MeasureInk(word.Text, size, style.Bold, false).TopToBaseline;
                }
            }
            return layout;
        }

        /// <summary>
        /// Sorts by descending centre Y (top of the page first in PDF space). A word joins only the
        /// most recent line, when its centre is within max(2, 0.55 × the smaller of the line's
        /// median height and the word's height) of the line's median centre. With heights 10 and 12
        /// that limit is 5.5.
        /// </summary>
        public static List<List<Word>> Lines(IEnumerable<Word> words) {
            var lines = new List<List<Word>>();
            foreach (var word in words.OrderByDescending(word => word.BoundingBox.Centroid.Y).ThenBy(word => word.BoundingBox.Left)) {
                var last = lines.LastOrDefault();
                if (last is null || Math.Abs(Median(last.Select(w => w.BoundingBox.Centroid.Y)) - word.BoundingBox.Centroid.Y) >
                    Math.Max(2, Math.Min(Median(last.Select(w => w.BoundingBox.Height)), word.BoundingBox.Height) * .55))
                    lines.Add([word]);
                else last.Add(word);
            }
            return lines;
        }

        /// <summary>
        /// Expects paragraph to already have a pPr child. It adds one left tab stop per later word,
        /// at that word's offset from the first word. Words without a style fall back to
        /// WordExport.AppendWords.
        /// </summary>
        public void AppendWords(XElement paragraph, IEnumerable<Word> content) {
            var words = content.OrderBy(word => word.BoundingBox.Left).ToArray();
            if (words.Length == 0) return;
            paragraph.Element(W + "pPr")!.Add(new XElement(W + "tabs", words.Skip(1).Select(word =>
                new XElement(W + "tab", new XAttribute(W + "val", "left"), new XAttribute(W + "pos", Twips(word.BoundingBox.Left - words[0].BoundingBox.Left))))));
            for (var i = 0; i < words.Length; i++) {
                if (i > 0) paragraph.Add(new XElement(W + "r", new XElement(W + "tab")));
                var word = words[i];
                if (!styles.TryGetValue(word, out var style)) { WordExport.AppendWords(paragraph, [word]); continue; }
                // The width a run must fit: the word's box, capped at the distance to the next
                // word's left edge minus .6, with a floor of .5.
                var slot = i + 1 == words.Length
                    ? word.BoundingBox.Width
                    : Math.Min(word.BoundingBox.Width, Math.Max(.5, words[i + 1].BoundingBox.Left - word.BoundingBox.Left - .6));
                var run = new XElement(W + "rPr",
                    new XElement(W + "rFonts", new XAttribute(W + "ascii", "Arial"), new XAttribute(W + "hAnsi", "Arial")),
                    new XElement(W + "sz", new XAttribute(W + "val", (int)Math.Round(style.Size * 2))),
                    new XElement(W + "color", new XAttribute(W + "val", style.Color)),
                    new XElement(W + "fitText", new XAttribute(W + "val", Twips(slot)), new XAttribute(W + "id", style.Id)));
                if (style.Bold) run.Add(new XElement(W + "b"));
                paragraph.Add(new XElement(W + "r", run, new XElement(W + "t",
                    new XAttribute(XNamespace.Xml + "space", "preserve"), XmlText(word.Text))));
            }
        }

        /// <summary>
        /// Returns null for images not opened by Create. Erasing changes the stored bitmap, so
        /// later calls start from pixels that are already cleared.
        /// </summary>
        public byte[]? CleanImage(IPdfImage image, IReadOnlyList<TableGrid> tables, double pageHeight) {
            if (!images.TryGetValue(image, out var bitmap)) return null;
            foreach (var word in styles.Keys.Where(word => image.Bounds.Contains(word.BoundingBox.Centroid))) bitmap.Erase(styles[word].InkBounds);
            // Only rules without a Path are erased; Distinct drops a rule shared between tables.
            foreach (var rule in tables.SelectMany(table => table.Rules).Where(rule => rule.Path is null).Distinct()) {
                // The half-width of the band to erase is half the filled width (default .5) plus
                // .5; a width of 1 gives 1. Rule coordinates run top-down and are flipped with
                // pageHeight.
                var padding = rule.FilledWidth.GetValueOrDefault(.5) / 2 + .5;
                var bounds = rule.Horizontal
                    ? new PdfRectangle(rule.From, pageHeight - rule.At - padding, rule.To, pageHeight - rule.At + padding)
                    : new PdfRectangle(rule.At - padding, pageHeight - rule.To, rule.At + padding, pageHeight - rule.From);
                if (image.Bounds.Contains(bounds.Centroid)) bitmap.Erase(bounds);
            }
            return bitmap.Encode();
        }
    }

    private sealed partial class OcrBitmap {
        private readonly byte[] pixels;
        private readonly int width;
        private readonly int height;
        /// <summary>
        /// u is the image's top edge from top-left to top-right, and v its left edge from top-left
        /// to bottom-left. The determinant is their cross product; Open rejects a bitmap whose
        /// magnitude is below .01.
        /// </summary>
        private readonly double ux, uy, vx, vy, determinant;
        public IPdfImage Source { get; }

        private OcrBitmap(IPdfImage source, byte[] pixels, int width, int height) {
            Source = source;
            this.pixels = pixels;
            this.width = width;
            this.height = height;
            ux = source.Bounds.TopRight.X - source.Bounds.TopLeft.X;
            uy = source.Bounds.TopRight.Y - source.Bounds.TopLeft.Y;
            vx = source.Bounds.BottomLeft.X - source.Bounds.TopLeft.X;
            vy = source.Bounds.BottomLeft.Y - source.Bounds.TopLeft.Y;
            determinant = ux * vy - uy * vx;
        }

        public static OcrBitmap? Open(IPdfImage image) {
            // Images with more than 40 million samples are skipped; the cast to long keeps the
            // product from overflowing int.
            if ((long)image.WidthInSamples * image.HeightInSamples > 40_000_000) return null;
            // A PNG conversion is preferred. Otherwise the raw bytes are accepted only if they
            // begin with the JPEG start marker 0xFF 0xD8.
            if (!image.TryGetPng(out var file)) {
                file = image.RawMemory.ToArray();
                if (file.Length < 2 || file[0] != 0xff || file[1] != 0xd8) return null;
            }
            if (DecodeWordImage(file) is not var (pixels, width, height)) return null;
            var bitmap = new OcrBitmap(image, pixels, width, height);
            return Math.Abs(bitmap.determinant) >= .01 ? bitmap : null;
        }
    }
}
