/*
 * Analyzes and edits a rendered page bitmap held as BGRA bytes, mapping between PDF page
 * coordinates and pixels through the page's basis vectors u and v. Box turns a page rectangle into
 * a clamped pixel box, and Background estimates the surrounding paper colour from that box's
 * border. Analyze uses both to pick the text line under a selection and report its ink density,
 * colour and tight bounds, while Erase repaints a box in the border colour. Rules scans the whole
 * bitmap for thin dark horizontal and vertical lines, and Encode hands the pixels to the image
 * encoder.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security;
using System.Linq;
using TesseractOCR;
using TesseractOCR.Enums;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics;

namespace Melbera.Reader;

/// <summary>Writes a faithful .docx replica of a rendered PDF page.</summary>
public static partial class WordExport
{
    private sealed partial class OcrBitmap
    {
        private readonly record struct PixelBox(int X, int Y, int Width, int Height);
        /// <summary>
        /// One dark run: At is the row (horizontal pass) or column (vertical pass), From and To the
        /// inclusive span along it, and Thickness how many adjacent parallel runs were merged into
        /// it.
        /// </summary>
        private sealed record PixelRule(int At, int From, int To, int Thickness = 1);
        /// <summary>
        /// Inverts the page-to-pixel map by Cramer's rule, solving each corner's offset from the
        /// top-left against u and v and then scaling to pixels. All four corners are mapped, so a
        /// rotated rectangle gets its full bounding box. Clamping keeps the box inside the bitmap
        /// and at least one pixel wide and tall.
        /// </summary>
        private PixelBox Box(PdfRectangle rectangle, int padding = 0)
        {
            (double X, double Y)[] corners = new[] { rectangle.BottomLeft, rectangle.BottomRight,
                rectangle.TopLeft, rectangle.TopRight }
                .Select(point =>
                {
                    double x = point.X - Source.Bounds.TopLeft.X;
                    double y = point.Y - Source.Bounds.TopLeft.Y;
                    return ((x * vy - y * vx) / determinant * width,
                        (ux * y - uy * x) / determinant * height);
                }).ToArray();
            int left = Math.Clamp((int)Math.Floor(corners.Min(p => p.X)) - padding, 0, width - 1);
            int top = Math.Clamp((int)Math.Floor(corners.Min(p => p.Y)) - padding, 0, height - 1);
            int right = Math.Clamp((int)Math.Ceiling(corners.Max(p => p.X)) + padding, left + 1, width);
            int bottom = Math.Clamp((int)Math.Ceiling(corners.Max(p => p.Y)) + padding, top + 1, height);
            return new PixelBox(left, top, right - left, bottom - top);
        }
        /// <summary>
        /// Samples a ring two pixels outside the box and takes the median of each channel. Each
        /// edge is stepped to give about 100 points, or every pixel when the edge is under 200
        /// pixels.
        /// </summary>
        private (byte Blue, byte Green, byte Red, bool Plain) Background(PixelBox box)
        {
            List<int> samples = new();
            int inset = 2;
            int left = Math.Max(0, box.X - inset), right = Math.Min(width - 1, box.X + box.Width + inset);
            int top = Math.Max(0, box.Y - inset), bottom = Math.Min(height - 1, box.Y + box.Height + inset);
            for (int x = left; x <= right; x += Math.Max(1, (right - left) / 100))
            {
                samples.Add((top * width + x) * 4);
                samples.Add((bottom * width + x) * 4);
            }
            for (int y = top; y <= bottom; y += Math.Max(1, (bottom - top) / 100))
            {
                samples.Add((y * width + left) * 4);
                samples.Add((y * width + right) * 4);
            }
            byte Median(int offset) => samples.Select(i => pixels[i + offset]).Order()
                .ElementAt(samples.Count / 2);
            byte blue = Median(0), green = Median(1), red = Median(2);
            // A sample deviates when its summed channel distance from the median exceeds 120, such
            // as a black glyph pixel on white paper.
            int deviant = samples.Count(i => Math.Abs(pixels[i] - blue)
                + Math.Abs(pixels[i + 1] - green) + Math.Abs(pixels[i + 2] - red) > 120);
            // Plain when the median is near white (channel sum above 700), or when fewer than 30%
            // of the samples deviate.
            return (blue, green, red, blue + green + red > 700 || deviant < samples.Count * 0.3);
        }
        private PdfPoint PagePoint(double x, double y) => new(
            Source.Bounds.TopLeft.X + ux * x / width + vx * y / height,
            Source.Bounds.TopLeft.Y + uy * x / width + vy * y / height);
        public (double Ink, string Color, bool Plain, PdfRectangle Tight) Analyze(PdfRectangle rectangle)
        {
            // Two page units converted to pixels; for u of length 612 rendered at 1224 pixels,
            // this gives 4.
            int ocrPadding = (int)Math.Ceiling(2 * width / Math.Max(1.0,
                Math.Sqrt(ux * ux + uy * uy)));
            PixelBox box = Box(rectangle, ocrPadding);
            (byte Blue, byte Green, byte Red, bool Plain) background = Background(box);
            // Ink must be mostly opaque and at least 150 summed units darker than the background,
            // so text lighter than the paper is never counted.
            bool ForegroundAt(int i) => pixels[i + 3] >= 128
                && background.Blue + background.Green + background.Red
                    - pixels[i] - pixels[i + 1] - pixels[i + 2] >= 150;
            List<(int Top, int Bottom)> runs = new();
            // Find foreground rows first, then select only the line containing the
            // selection's vertical midpoint. This avoids averaging dark text with
            // colored link decorations below it.
            int runTop = -1, runBottom = -1;
            // The loop runs one row past the box, and that row counts zero, so an open run is
            // always closed.
            for (int y = box.Y; y <= box.Y + box.Height; y++)
            {
                int count = 0;
                if (y < box.Y + box.Height)
                {
                    for (int x = box.X; x < box.X + box.Width; x++)
                        if (ForegroundAt((y * width + x) * 4)) count++;
                }
                // A row counts as ink when at least 1.5% of its pixels are ink, with a minimum of
                // one; a 400-pixel-wide box needs 6.
                if (count >= Math.Max(1, box.Width * 0.015))
                {
                    if (runTop < 0) runTop = y;
                    runBottom = y;
                }
                else if (runTop >= 0)
                {
                    // Allow one blank scanline so anti-aliased descenders/ascenders
                    // remain with their own line rather than forming a separate run.
                    if (y - runBottom > 1 || y == box.Y + box.Height)
                    {
                        runs.Add((runTop, runBottom));
                        runTop = -1;
                    }
                }
            }
            // The midpoint comes from the unpadded box. With no runs, the whole padded box becomes
            // the band.
            double midpoint = Box(rectangle).Y + Box(rectangle).Height / 2.0;
            (int Top, int Bottom) band = runs.OrderBy(row => Math.Abs((row.Top + row.Bottom) / 2.0 - midpoint))
                .FirstOrDefault((box.Y, box.Y + box.Height - 1));
            List<byte> blue = new(), green = new(), red = new();
            int total = 0, left = box.X + box.Width, right = box.X;
            for (int y = band.Top; y <= band.Bottom; y++)
            for (int x = box.X; x < box.X + box.Width; x++)
            {
                int i = (y * width + x) * 4;
                if (!ForegroundAt(i)) continue;
                left = Math.Min(left, x); right = Math.Max(right, x); total++;
                // Only checkerboard pixels feed the colour medians; total and bounds still see
                // every ink pixel.
                if ((x + y) % 2 == 0) { blue.Add(pixels[i]); green.Add(pixels[i + 1]); red.Add(pixels[i + 2]); }
            }
            byte Median(List<byte> values) => values.Count == 0 ? (byte)0 : values.Order().ElementAt(values.Count / 2);
            byte r = Median(red), g = Median(green), b = Median(blue);
            // Colours whose channels spread less than 35 are treated as grey and replaced by
            // 171717; other colours are written as RRGGBB.
            string color = Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)) < 35
                ? "171717" : $"{r:X2}{g:X2}{b:X2}";
            // Right and bottom are exclusive, hence the + 1s. The min/max below reorders the
            // corners because the page y axis runs opposite to pixel rows.
            PdfPoint topLeft = PagePoint(left, band.Bottom + 1), bottomRight = PagePoint(right + 1, band.Top);
            PdfRectangle tight = total == 0 ? rectangle : new PdfRectangle(
                Math.Min(topLeft.X, bottomRight.X), Math.Min(topLeft.Y, bottomRight.Y),
                Math.Max(topLeft.X, bottomRight.X), Math.Max(topLeft.Y, bottomRight.Y));
            // Ink density is the share of the tight pixel area that is foreground. Math.Max guards
            // the inverted bounds left when no ink was found, which yields 0.
            return ((double)total / Math.Max(1, (right - left + 1) * (band.Bottom - band.Top + 1)), color, background.Plain, tight);
        }
        /// <summary>
        /// Fills the box, padded by two pixels, with the border's median colour; alpha is left
        /// unchanged.
        /// </summary>
        public void Erase(PdfRectangle rectangle)
        {
            PixelBox box = Box(rectangle, 2);
            var background = Background(box);
            for (int y = box.Y; y < box.Y + box.Height; y++)
            for (int x = box.X; x < box.X + box.Width; x++)
            { int i = (y * width + x) * 4; pixels[i] = background.Blue;
                pixels[i + 1] = background.Green; pixels[i + 2] = background.Red; }
        }
        /// <summary>
        /// Makes two passes: rows for horizontal rules, then columns for vertical ones. In each
        /// pass, x indexes the scanline and y the position along it.
        /// </summary>
        public IEnumerable<Rule> Rules(double pageHeight)
        {
            foreach (bool horizontal in new[] { true, false })
            {
                int across = horizontal ? width : height, along = horizontal ? height : width;
                // Minimum length is 30 pixels, or 8% of the width for horizontal rules and 2.5% of
                // the height for vertical ones; at a width of 1224, a horizontal rule needs 97.
                int pitch = Math.Max(30, (int)(across * (horizontal ? 0.08 : 0.025)));
                List<PixelRule> raw = new();
                for (int x = 0; x < along; x++)
                {
                    int runStart = -1, runEnd = -1, hits = 0;
                    for (int y = 0; y <= across; y++)
                    {
                        int i = horizontal ? (x * width + Math.Min(y, width - 1)) * 4
                            : (Math.Min(y, height - 1) * width + x) * 4;
                        bool hit = y < across && pixels[i + 3] > 127
                            && pixels[i] + pixels[i + 1] + pixels[i + 2] < 500;
                        if (hit) { runStart = runStart < 0 ? y : runStart; runEnd = y; hits++; continue; }
                        // A one-pixel gap does not end a run; a second blank pixel or the sentinel
                        // does.
                        if (runStart < 0 || (y - runEnd <= 1 && y != across)) continue;
                        // A run is kept when its span reaches the pitch and at least 92% of its
                        // pixels are dark.
                        if (runEnd - runStart >= pitch && hits >= (runEnd - runStart + 1) * 0.92)
                            raw.Add(new PixelRule(x, runStart, runEnd));
                        runStart = -1; hits = 0;
                    }
                }
                List<PixelRule> lines = new();
                foreach (PixelRule line in raw)
                {
                    // Runs arrive in increasing At order. Each run joins the last group it touches
                    // or directly follows, provided both endpoints are within 3 pixels, and that
                    // group's thickness grows to include it.
                    int previous = lines.FindLastIndex(group => line.At - group.At - group.Thickness <= 1 && Math.Abs(line.From - group.From) <= 3 && Math.Abs(line.To - group.To) <= 3);
                    if (previous < 0) lines.Add(line);
                    else { PixelRule group = lines[previous]; lines[previous] = group with { Thickness = line.At - group.At + 1 }; }
                }
                // Groups thicker than 5 pixels, or thicker than along/600 on large bitmaps, are
                // dropped.
                foreach (PixelRule line in lines.Where(line => line.Thickness <= Math.Max(5, along / 600)))
                {
                    double center = line.At + (line.Thickness - 1) / 2.0;
                    PdfPoint a = horizontal ? ToPage(line.From, center) : ToPage(center, line.From);
                    PdfPoint b = horizontal ? ToPage(line.To, center) : ToPage(center, line.To);
                    // Thickness in pixels times the page length of one pixel measured across the
                    // line.
                    double lineWidth = line.Thickness * (horizontal
                        ? Math.Sqrt(vx * vx + vy * vy) / height : Math.Sqrt(ux * ux + uy * uy) / width);
                    // The rule's colour comes from the darkest of eight points spaced evenly
                    // between its ends.
                    int sample = Enumerable.Range(1, 8).Select(n =>
                        {
                            int offset = line.From + (line.To - line.From) * n / 9;
                            return horizontal ? ((int)center * width + offset) * 4 : (offset * width + (int)center) * 4;
                        })
                        .OrderBy(Brightness).First();
                    string color = $"{pixels[sample + 2]:X2}{pixels[sample + 1]:X2}{pixels[sample]:X2}";
                    // Only lines that remain axis-aligned on the page are emitted, and skewed ones
                    // are skipped. Page y values are subtracted from pageHeight.
                    if (Math.Abs(a.Y - b.Y) < 0.5) { yield return new Rule(true, pageHeight - (a.Y + b.Y) / 2, Math.Min(a.X, b.X), Math.Max(a.X, b.X), null, lineWidth, color); }
                    else if (Math.Abs(a.X - b.X) < 0.5) { yield return new Rule(false, (a.X + b.X) / 2, pageHeight - Math.Max(a.Y, b.Y), pageHeight - Math.Min(a.Y, b.Y), null, lineWidth, color); }
                }
            }
        }
        public byte[] Encode() => WordExport.EncodeWordImage(pixels, width, height);
        private PdfPoint ToPage(double x, double y) => new(
            Source.Bounds.TopLeft.X + ux * x / width + vx * y / height,
            Source.Bounds.TopLeft.Y + uy * x / width + vy * y / height);
        private int Brightness(int i) => pixels[i] + pixels[i + 1] + pixels[i + 2];
    }
}
