/*
 * Decides which invisible OCR words on scanned images become styled Word runs and which stay part
 * of the picture. Create measures each word's ink in its bitmap to get size, colour and boldness,
 * then moves outliers to graphics. It then groups the remaining words into line segments and evens
 * out size and boldness within each segment. AppendWords writes runs from these styles, placing
 * them with tab stops and fitted widths. CleanImage erases the styled words' ink and path-less
 * table rules from the bitmaps.
 */
using System.Collections.Immutable;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Net.Http;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using System.Collections;
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SysCollectionsMarshal = System.Runtime.InteropServices.CollectionsMarshal;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Geometry;
using UglyToad.PdfPig.Tables;

namespace Melbera.Reader;

public static partial class WordExport
{
    sealed partial class OcrWordLayout
    {
        readonly Dictionary<Word, Appearance> styles = [];
        /// <summary>
        /// Keyed by reference, so each image object maps to its own bitmap.
        /// </summary>
        readonly Dictionary<IPdfImage, OcrBitmap> images = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Words judged to belong to the picture. They have no style, so AppendWords writes them
        /// plainly and CleanImage leaves their ink.
        /// </summary>
        readonly HashSet<Word> graphics = [];

        sealed class Appearance
        {
            public required double Size, TopToBaseline;
            public required string Color;
            public required bool Bold;
            public required int Id;
            public required double Density, ExpectedDensity;
            public required PdfRectangle InkBounds;
        }

        public static OcrWordLayout? Create(Page page, Word[] words, IPdfImage[] sourceImages, ref int nextId)
        {
            // Only words whose every letter uses rendering mode Neither, and whose rotation is
            // under one degree, are candidates.
            var text = words.Where(word => word.Letters.All(letter => letter.RenderingMode is TextRenderingMode.Neither)
                && Math.Abs(word.BoundingBox.Rotation) < 1).ToArray();
            if (text.Length == 0 || !PdfText.HasOcr(page)) return null;
            var layout = new OcrWordLayout();
            // An image is kept only if it contains some candidate word's centre and opens as a
            // bitmap.
            foreach (var image in sourceImages)
                if (text.Any(word => image.Bounds.Contains(word.BoundingBox.Centroid))
                    && OcrBitmap.Open(image) is { } bitmap)
                    layout.images[image] = bitmap;
            if (layout.images.Count == 0) return null;
            foreach (var word in text)
            {
                // The first kept image containing the word's centre is used. A word outside every
                // image is neither styled nor made a graphic.
                if (layout.images.Values.FirstOrDefault(image => image.Source.Bounds.Contains(word.BoundingBox.Centroid)) is not { } image) continue;
                var ink = image.Analyze(word.BoundingBox);
                var (width, height, _, _, ratio) = MeasureInk(word.Text, 12, ink: true);
                if (height < .1 || width < .1) continue;
                // Ink below the smaller of 7% and 35% of the expected ratio sends the word to
                // graphics.
                if (!ink.Found || ink.Density < Math.Min(.07, ratio * .35))
                {
                    layout.graphics.Add(word);
                    continue;
                }
                // Scales 12 pt by ink height over the reference height. For example, 20 units of
                // ink against a 10-unit reference gives 24 pt, and the result is clamped to 3..96.
                var size = Math.Clamp(ink.Bounds.Height * 12 / height, 3, 96);
                layout.styles[word] = new()
                {
                    Size = size,
                    TopToBaseline = 0,
                    Color = ink.Color,
                    Bold = ink.Density > ratio * 1.45,
                    Id = nextId++,
                    Density = ink.Density,
                    ExpectedDensity = ratio,
                    InkBounds = ink.Bounds
                };
            }
            // The median size across all styled words is the yardstick for the outlier tests
            // below.
            var median = Median(layout.styles.Values.Select(style => style.Size));
            foreach (var match in layout.styles.Keys.ToArray())
            {
                var style = layout.styles[match];
                // A word moves to graphics if it is faint both in absolute terms and against its
                // expectation, or if it is over 1.8 times the median size yet faint. It also moves
                // if it is under 0.65 times the median while its box is over 1.8 times the third
                // measured value for its text.
                if (style.Density < .22 && style.Density < style.ExpectedDensity * .65
                    || style.Size > median * 1.8 && style.Density < style.ExpectedDensity * .65
                    || style.Size < median * .65 && match.BoundingBox.Width > MeasureInk(match.Text, style.Size).Item3 * 1.8)
                {
                    layout.graphics.Add(match);
                    layout.styles.Remove(match);
                }
            }
            // Around each graphic taller than the median, styled words of up to three characters
            // are moved to graphics as well. This applies when their centre lies within the
            // graphic's vertical span ±2 and they overlap its horizontal span widened by 80 on
            // each side.
            foreach (var graphic in layout.graphics
                .Where(word => word.BoundingBox.Height > median).ToArray())
            {
                foreach (var letter in layout.styles.Keys.Where(word => word.Text.Length <= 3
                    && word.BoundingBox.Centroid.Y >= graphic.BoundingBox.Bottom - 2
                    && word.BoundingBox.Centroid.Y <= graphic.BoundingBox.Top + 2
                    && word.BoundingBox.Left < graphic.BoundingBox.Right + 80
                    && word.BoundingBox.Right > graphic.BoundingBox.Left - 80).ToArray())
                {
                    layout.graphics.Add(letter);
                    layout.styles.Remove(letter);
                }
            }
            // A row splits into segments wherever the gap exceeds max(40, 4 × median). For
            // example, a median of 12 gives 48.
            var lines = new List<List<Word>>();
            foreach (var row in Lines(layout.styles.Keys))
            {
                List<Word>? segment = null;
                foreach (var word in row.OrderBy(word => word.BoundingBox.Left))
                {
                    if (segment is null
                        || word.BoundingBox.Left - segment[^1].BoundingBox.Right > Math.Max(40, median * 4))
                        lines.Add(segment = []);
                    segment.Add(word);
                }
            }
            foreach (var line in lines)
            {
                // In segments of at most three words, words of up to three characters below 0.7
                // times the median size move to graphics.
                foreach (var letter in line.Where(word => word.Text.Length <= 3 && line.Count <= 3
                    && layout.styles[word].Size < median * .7).ToArray())
                {
                    layout.graphics.Add(letter);
                    layout.styles.Remove(letter);
                }
                // Keeps the segment in step with the removals above, so the later lookups into
                // styles cannot fail.
                line.RemoveAll(word => !layout.styles.ContainsKey(word));
                if (line.Count == 0) continue;
                // Size is the segment median rounded to half points, with a minimum of 3. For
                // example, 10.3 gives round(20.6) / 2 = 10.5.
                var size = Math.Max(3, Math.Round(Median(line.Select(word => layout.styles[word].Size)) * 2) / 2);
                // The segment is bold when the median density-to-expected ratio exceeds 1.6, which
                // overrides the per-word 1.45 test. The .01 floor prevents division by zero.
                var boldLine = Median(line.Select(word => layout.styles[word].Density
                    / Math.Max(.01, layout.styles[word].ExpectedDensity))) > 1.6;
                foreach (var word in line)
                {
                    layout.styles[word].Size = size;
                    layout.styles[word].Bold = boldLine;
                    layout.styles[word].TopToBaseline = MeasureInk(word.Text, size, boldLine).Item4;
                }
            }
            return layout;
        }

        /// <summary>
        /// Scans words top to bottom (higher Y first), then left to right. A word joins the last
        /// row only if its centre Y is within max(2, 0.55 × min(row median height, own height)) of
        /// the row's median centre Y. For example, heights 10 and 12 give 5.5; otherwise the word
        /// starts a new row.
        /// </summary>
        public static List<List<Word>> Lines(IEnumerable<Word> words)
        {
            var result = new List<List<Word>>();
            foreach (var word in words.OrderByDescending(word => word.BoundingBox.Centroid.Y).ThenBy(word => word.BoundingBox.Left))
            {
                var last = result.LastOrDefault();
                if (last is null || Math.Abs(Median(last.Select(word => word.BoundingBox.Centroid.Y))
                    - word.BoundingBox.Centroid.Y) > Math.Max(2, Math.Min(Median(last.Select(word => word.BoundingBox.Height)),
                        word.BoundingBox.Height) * .55)) result.Add([word]);
                else last.Add(word);
            }
            return result;
        }

        public void AppendWords(XElement paragraph, IEnumerable<Word> content)
        {
            // Each word after the first gets a left tab stop at its offset from the first word,
            // and a tab run before it, so horizontal spacing survives.
            var words = content.OrderBy(word => word.BoundingBox.Left).ToArray();
            if (words.Length == 0) return;
            // Expects the paragraph to already contain a pPr element.
            paragraph.Element(W + "pPr")!.Add(new XElement(W + "tabs", words.Skip(1).Select(word => new
                XElement(W + "tab", new XAttribute(W + "val", "left"), new XAttribute(W + "pos", Twips(word.BoundingBox.Left - words[0].BoundingBox.Left))))));
            for (var i = 0; i < words.Length; i++)
            {
                if (i > 0) paragraph.Add(new XElement(W + "r", new XElement(W + "tab")));
                var word = words[i];
                // Words without a style go through the plain WordExport.AppendWords.
                if (!styles.TryGetValue(words[i], out var style))
                {
                    WordExport.AppendWords(paragraph, [word]);
                    continue;
                }
                // The fitted width is the box width, capped at the distance to the next word's
                // left edge minus .6 (at least .5). The last word keeps its full width.
                var width = i + 1 == words.Length ? words[i].BoundingBox.Width : Math.Min(words[i].BoundingBox.Width,
                    Math.Max(.5, words[i + 1].BoundingBox.Left - words[i].BoundingBox.Left - .6));
                // sz is in half-points, hence Size * 2. fitText squeezes the run into the width,
                // grouped by the word's unique Id.
                var properties = new XElement(W + "rPr", new XElement(W + "rFonts", new XAttribute(W + "ascii", "Arial"),
                        new XAttribute(W + "hAnsi", "Arial")), new XElement(W + "sz", new XAttribute(W + "val",
                        (int)Math.Round(style.Size * 2))), new XElement(W + "color", new XAttribute(W + "val", style.Color)),
                    new XElement(W + "fitText", new XAttribute(W + "val", Twips(width)), new XAttribute(W + "id", style.Id)));
                if (style.Bold) properties.Add(new XElement(W + "b"));
                paragraph.Add(new XElement(W + "r", properties, new XElement(W + "t", new XAttribute(XNamespace.Xml + "space",
                    "preserve"), XmlText(word.Text))));
            }
        }

        public byte[]? CleanImage(IPdfImage image, IReadOnlyList<TableGrid> tables, double pageHeight)
        {
            // Only images opened during Create can be cleaned; others give null.
            if (!images.TryGetValue(image, out var bitmap)) return null;
            foreach (var word in styles.Keys.Where(word => image.Bounds.Contains(word.BoundingBox.Centroid)))
                bitmap.Erase(styles[word].InkBounds);
            // Each path-less rule becomes a rectangle whose Y values are flipped via pageHeight.
            // Its half-thickness is FilledWidth / 2 + .5, or .75 without a width. It is erased
            // only if its centre lies in this image, and Distinct drops a rule shared by several
            // tables.
            foreach (var rule in tables.SelectMany(table => table.Rules).Where(rule => rule.Path is null).Distinct())
            {
                var half = (rule.FilledWidth ?? .5) / 2 + .5;
                var bounds = rule.Horizontal ? new PdfRectangle(rule.From, pageHeight - rule.At - half, rule.To,
                    pageHeight - rule.At + half) : new(rule.At - half, pageHeight - rule.To, rule.At + half,
                    pageHeight - rule.From);
                if (image.Bounds.Contains(bounds.Centroid)) bitmap.Erase(bounds);
            }
            return bitmap.Encode();
        }
    }
}
