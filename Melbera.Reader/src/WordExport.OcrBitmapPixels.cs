/*
 * Works on a page-rendered bitmap held as a BGRA byte buffer of width by height pixels, whose axes
 * map to the page through the vectors u and v anchored at Source.Bounds.TopLeft. Box and PagePoint
 * convert between page rectangles and pixel positions in opposite directions, and Background
 * estimates the colour around a pixel box from its border. Analyze combines them to find the ink
 * line inside a text rectangle, with its colour, density and tight page bounds. Erase paints a
 * rectangle over with its surrounding colour. Rules scans the whole buffer for thin horizontal and
 * vertical runs of dark pixels and returns them as page-space rules, and Encode passes the buffer
 * to EncodeWordImage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UglyToad.PdfPig.Core;

namespace Melbera.Reader;

public static partial class WordExport
{
    private sealed partial class OcrBitmap
    {
        /// <summary>
        /// Maps each corner into pixel space by solving page offset = a·u + b·v for a and b, the
        /// inverse of PagePoint, and scaling a by width and b by height. It then takes the bounding
        /// box of the four corners widened by padding. Clamping keeps the box inside the bitmap and
        /// at least one pixel wide and high, even for a rectangle off the page or of zero size.
        /// </summary>
        private PixelBox Box(PdfRectangle rectangle, int padding = 0)
        {
            (double X, double Y)[] corners = new[] { rectangle.BottomLeft, rectangle.BottomRight, rectangle.TopLeft, rectangle.TopRight }
                .Select(point =>
                {
                    double dx = point.X - Source.Bounds.TopLeft.X;
                    double dy = point.Y - Source.Bounds.TopLeft.Y;
                    return ((dx * vy - dy * vx) / determinant * width, (ux * dy - uy * dx) / determinant * height);
                })
                .ToArray();
            int left = Math.Clamp((int)Math.Floor(corners.Min(p => p.X)) - padding, 0, width - 1);
            int top = Math.Clamp((int)Math.Floor(corners.Min(p => p.Y)) - padding, 0, height - 1);
            int right = Math.Clamp((int)Math.Ceiling(corners.Max(p => p.X)) + padding, left + 1, width);
            int bottom = Math.Clamp((int)Math.Ceiling(corners.Max(p => p.Y)) + padding, top + 1, height);
            return new PixelBox(left, top, right - left, bottom - top);
        }

        /// <summary>
        /// Samples the ring two pixels outside the box, at most about a hundred steps per side, and
        /// takes each channel's median as the background. The area counts as plain when it is near
        /// white (channel sum above 700), or when under 30% of samples differ from the median by
        /// more than 120 summed over channels, so a uniform coloured fill also passes. Example: box
        /// (20,30) 10×5 gives ring x 18..32 and y 28..37 at step 1, so 50 samples with the median
        /// at sorted index 25.
        /// </summary>
        private (byte Blue, byte Green, byte Red, bool Plain) Background(PixelBox box)
        {
            var samples = new List<int>();
            int margin = 2;
            int left = Math.Max(0, box.X - margin);
            int right = Math.Min(width - 1, box.X + box.Width + margin);
            int top = Math.Max(0, box.Y - margin);
            int bottom = Math.Min(height - 1, box.Y + box.Height + margin);
            for (int x = left; x <= right; x += Math.Max(1, (right - left) / 100))
            {
                // Each sample stores the byte offset of a pixel; offsets 0, 1 and 2 from it are
                // then read as blue, green and red.
                samples.Add((top * width + x) * 4);
                samples.Add((bottom * width + x) * 4);
            }
            for (int y = top; y <= bottom; y += Math.Max(1, (bottom - top) / 100))
            {
                samples.Add((y * width + left) * 4);
                samples.Add((y * width + right) * 4);
            }

            byte Channel(int offset) => samples.Select(i => pixels[i + offset]).Order().ElementAt(samples.Count / 2);

            byte blue = Channel(0);
            byte green = Channel(1);
            byte red = Channel(2);
            int outliers = samples.Count(i => Math.Abs(pixels[i] - blue) + Math.Abs(pixels[i + 1] - green) + Math.Abs(pixels[i + 2] - red) > 120);
            return (blue, green, red, blue + green + red > 700 || outliers < samples.Count * 0.3);
        }

        /// <summary>
        /// Inverse of the mapping in Box: pixel (x, y) becomes TopLeft + u·x/width + v·y/height, so
        /// integer coordinates land on pixel edges rather than centres.
        /// </summary>
        private PdfPoint PagePoint(double x, double y)
        {
            return new PdfPoint(Source.Bounds.TopLeft.X + ux * x / width + vx * y / height, Source.Bounds.TopLeft.Y + uy * x / width + vy * y / height);
        }

        public (double Density, string Color, bool Bounded, PdfRectangle InkBounds) Analyze(PdfRectangle rectangle)
        {
            // Returns the middle element after sorting, or 0 when no pixel was sampled.
            byte Median(List<byte> values)
            {
                if (values.Count != 0)
                {
                    return values.Order().ElementAt(values.Count / 2);
                }
                return 0;
            }

            // width divided by the page length of u is pixels per page unit, so the search box
            // grows by about two page units on each side; the floor of 1 guards a degenerate u.
            int padding = (int)Math.Ceiling(2 * width / Math.Max(1d, Math.Sqrt(ux * ux + uy * uy)));
            PixelBox search = Box(rectangle, padding);
            (byte Blue, byte Green, byte Red, bool Plain) background = Background(search);

            // A pixel counts as ink only when it is mostly opaque and its channel sum is at least
            // 150 below the background's, so faint marks and anything lighter than the background
            // are ignored.
            bool IsInk(int i) => pixels[i + 3] >= 128
                && background.Blue + background.Green + background.Red - pixels[i] - pixels[i + 1] - pixels[i + 2] >= 150;

            var rows = new List<(int Top, int Bottom)>();
            int start = -1;
            int end = -1;
            // Groups rows that hold ink on at least 1.5% of the box width into bands, bridging a
            // single blank row. The extra pass at y equal to the bottom edge counts no ink and
            // closes a band still open at the end.
            for (int y = search.Y; y <= search.Y + search.Height; y++)
            {
                int ink = 0;
                if (y < search.Y + search.Height)
                {
                    for (int x = search.X; x < search.X + search.Width; x++)
                    {
                        if (IsInk((y * width + x) * 4))
                        {
                            ink++;
                        }
                    }
                }
                if (ink >= Math.Max(1d, search.Width * 0.015))
                {
                    if (start < 0)
                    {
                        start = y;
                    }
                    end = y;
                }
                else if (start >= 0 && (y - end > 1 || y == search.Y + search.Height))
                {
                    // A band ends on the second consecutive blank row or at the final pass; end
                    // stays at its last ink row.
                    rows.Add((start, end));
                    start = -1;
                }
            }

            // The band whose middle is closest to the centre of the unpadded rectangle is taken as
            // the text line, so neighbouring lines caught by the padding are passed over. With no
            // band, the whole search box is used.
            PixelBox inner = Box(rectangle);
            double center = inner.Y + inner.Height / 2d;
            (int Top, int Bottom) line = rows
                .OrderBy(row => Math.Abs((row.Top + row.Bottom) / 2d - center))
                .FirstOrDefault((search.Y, search.Y + search.Height - 1));

            var blues = new List<byte>();
            var greens = new List<byte>();
            var reds = new List<byte>();
            int count = 0;
            int left = search.X + search.Width;
            int right = search.X;
            // Scans the chosen band across the full search width, tracking the horizontal ink
            // extent and count. Only the checkerboard half of ink pixels feeds the colour medians.
            for (int y = line.Top; y <= line.Bottom; y++)
            {
                for (int x = search.X; x < search.X + search.Width; x++)
                {
                    int i = (y * width + x) * 4;
                    if (IsInk(i))
                    {
                        left = Math.Min(left, x);
                        right = Math.Max(right, x);
                        count++;
                        if ((x + y) % 2 == 0)
                        {
                            blues.Add(pixels[i]);
                            greens.Add(pixels[i + 1]);
                            reds.Add(pixels[i + 2]);
                        }
                    }
                }
            }

            byte red = Median(reds);
            byte green = Median(greens);
            byte blue = Median(blues);
            // Medians whose channels differ by less than 35 are reported as the fixed 171717; this
            // includes the all-zero case when no pixel was sampled. Otherwise the hex is RRGGBB
            // from the medians.
            string color = Math.Max(red, Math.Max(green, blue)) - Math.Min(red, Math.Min(green, blue)) < 35
                ? "171717"
                : $"{red:X2}{green:X2}{blue:X2}";
            // right + 1 and Bottom + 1 name the far pixel edges; min and max re-order the corners
            // because the pixel axes may point either way on the page.
            PdfPoint bottomLeft = PagePoint(left, line.Bottom + 1);
            PdfPoint topRight = PagePoint(right + 1, line.Top);
            PdfRectangle bounds = count == 0
                ? rectangle
                : new PdfRectangle(Math.Min(bottomLeft.X, topRight.X), Math.Min(bottomLeft.Y, topRight.Y), Math.Max(bottomLeft.X, topRight.X), Math.Max(bottomLeft.Y, topRight.Y));
            // With no ink, left stays past right, so the area term is not positive, the floor of 1
            // applies and density is 0; the bounds then fall back to the input rectangle. Example:
            // 40 ink pixels in a 20×4 extent give 0.5.
            return ((double)count / Math.Max(1, (right - left + 1) * (line.Bottom - line.Top + 1)), color, background.Plain, bounds);
        }

        /// <summary>
        /// Overwrites blue, green and red of every pixel in the rectangle plus two pixels with the
        /// median colour of the ring just outside it; alpha is left as it is.
        /// </summary>
        public void Erase(PdfRectangle rectangle)
        {
            PixelBox box = Box(rectangle, 2);
            (byte Blue, byte Green, byte Red, bool Plain) background = Background(box);
            for (int y = box.Y; y < box.Y + box.Height; y++)
            {
                for (int x = box.X; x < box.X + box.Width; x++)
                {
                    int i = (y * width + x) * 4;
                    pixels[i] = background.Blue;
                    pixels[i + 1] = background.Green;
                    pixels[i + 2] = background.Red;
                }
            }
        }

        /// <summary>
        /// Runs once with horizontal true, scanning each pixel row, then once scanning each column.
        /// </summary>
        public IEnumerable<Rule> Rules(double pageHeight)
        {
            PdfPoint Point(double x, double y)
            {
                return new PdfPoint(Source.Bounds.TopLeft.X + ux * x / width + vx * y / height, Source.Bounds.TopLeft.Y + uy * x / width + vy * y / height);
            }

            int Brightness(int i)
            {
                return pixels[i] + pixels[i + 1] + pixels[i + 2];
            }

            foreach (bool horizontal in new[] { true, false })
            {
                int across = horizontal ? width : height;
                int along = horizontal ? height : width;
                // A run must span at least 30 pixels, and also 8% of the width for rows or 2.5% of
                // the height for columns.
                int minimum = Math.Max(30, (int)(across * (horizontal ? 0.08 : 0.025)));

                var found = new List<PixelRule>();
                for (int row = 0; row < along; row++)
                {
                    int start = -1;
                    int end = -1;
                    int dark = 0;
                    for (int position = 0; position <= across; position++)
                    {
                        int i = horizontal
                            ? (row * width + Math.Min(position, width - 1)) * 4
                            : (Math.Min(position, height - 1) * width + row) * 4;
                        // Dark means mostly opaque with a channel sum under 500. The extra
                        // position equal to across is never dark and flushes a run touching the
                        // edge; its index is clamped so the read stays in range.
                        bool isDark = position < across && pixels[i + 3] > 127
                            && pixels[i] + pixels[i + 1] + pixels[i + 2] < 500;
                        if (isDark)
                        {
                            if (start < 0)
                            {
                                start = position;
                            }
                            end = position;
                            dark++;
                        }
                        else if (start >= 0 && (position - end > 1 || position == across))
                        {
                            // Runs may bridge one-pixel gaps but are kept only if at least 92% of
                            // their span is dark. Example: start 100 and end 199 need 92 dark
                            // pixels.
                            if (end - start >= minimum && dark >= (end - start + 1) * 0.92)
                            {
                                found.Add(new PixelRule(row, start, end));
                            }
                            start = -1;
                            dark = 0;
                        }
                    }
                }

                var merged = new List<PixelRule>();
                foreach (PixelRule line in found)
                {
                    // Rows arrive in order, so a run joins the latest group whose last row is at
                    // most two rows back and whose ends lie within 3 pixels. The group keeps its
                    // first row's ends and grows thick enough to reach the new row.
                    int index = merged.FindLastIndex(group => line.At - group.At - group.Thickness <= 1
                        && Math.Abs(line.From - group.From) <= 3
                        && Math.Abs(line.To - group.To) <= 3);
                    if (index < 0)
                    {
                        merged.Add(line);
                    }
                    else
                    {
                        PixelRule group = merged[index];
                        merged[index] = group with { Thickness = line.At - group.At + 1 };
                    }
                }

                // Groups thicker than 5 pixels, or along/600 on large bitmaps, are not reported;
                // for example, 6000 rows allow up to 10.
                foreach (PixelRule line in merged.Where(line => line.Thickness <= Math.Max(5, along / 600)))
                {
                    // The rule lies along the middle of its group, so a 3-row group at 40 sits at
                    // 41.
                    double at = line.At + (line.Thickness - 1) / 2d;
                    PdfPoint start = horizontal ? Point(line.From, at) : Point(at, line.From);
                    PdfPoint end = horizontal ? Point(line.To, at) : Point(at, line.To);
                    // Converts the pixel count to page units using the page length per pixel of
                    // the perpendicular axis.
                    double thickness = line.Thickness * (horizontal
                        ? Math.Sqrt(vx * vx + vy * vy) / height
                        : Math.Sqrt(ux * ux + uy * uy) / width);
                    // Colour comes from the darkest of eight points at ninths along the centre
                    // line, written as RRGGBB from the BGRA bytes.
                    int darkest = Enumerable.Range(1, 8)
                        .Select(n =>
                        {
                            int offset = line.From + (line.To - line.From) * n / 9;
                            return horizontal ? ((int)at * width + offset) * 4 : (offset * width + (int)at) * 4;
                        })
                        .OrderBy(Brightness)
                        .First();
                    string color = $"{pixels[darkest + 2]:X2}{pixels[darkest + 1]:X2}{pixels[darkest]:X2}";

                    // Endpoints are compared in page space, so a run found along pixel rows is
                    // reported by its page direction, with y flipped against pageHeight. A rule
                    // that maps to neither axis within 0.5 is not reported.
                    if (Math.Abs(start.Y - end.Y) < 0.5)
                    {
                        yield return new Rule(true, pageHeight - (start.Y + end.Y) / 2d, Math.Min(start.X, end.X), Math.Max(start.X, end.X), null, thickness, color);
                    }
                    else if (Math.Abs(start.X - end.X) < 0.5)
                    {
                        yield return new Rule(false, (start.X + end.X) / 2d, pageHeight - Math.Max(start.Y, end.Y), pageHeight - Math.Min(start.Y, end.Y), null, thickness, color);
                    }
                }
            }
        }

        public byte[] Encode()
        {
            return EncodeWordImage(pixels, width, height);
        }

        /// <summary>
        /// Pixel rectangle by left, top, width and height; Box always yields one inside the bitmap
        /// with width and height of at least 1.
        /// </summary>
        private readonly record struct PixelBox(int X, int Y, int Width, int Height);

        /// <summary>
        /// At is the first row or column of the group, From and To are the inclusive run ends along
        /// it, and Thickness is the number of rows or columns covered.
        /// </summary>
        private sealed record PixelRule(int At, int From, int To, int Thickness = 1);
    }
}
