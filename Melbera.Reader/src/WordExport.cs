/*
 * Renders a PDF page's filled and stroked vector paths into a PNG, and supplies helpers for
 * brushes, installed font names and XML-safe text. VectorArtwork keeps only the paths that
 * IsVectorArtwork accepts, leaving out those a table grid owns. It rebuilds each path as WPF
 * figures in a y-down space, draws them scaled and clipped to the page, then encodes the bitmap.
 * It returns null when no path qualifies.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Graphics.Colors;
using Page = UglyToad.PdfPig.Content.Page;

namespace Melbera.Reader;

public static partial class WordExport
{
    private const double GridTolerance = 1.1;
    /// <summary>
    /// 72 points per inch over 96 device-independent pixels per inch gives 0.75.
    /// </summary>
    private const double PointsPerDip = 0.75;

    private static byte[] VectorArtwork(Page page, IReadOnlyList<TableGrid> tables)
    {
        PdfPath[] paths = page.Paths.Where(path => IsVectorArtwork(page, path, tables)).ToArray();
        if (paths.Length == 0) return null;
        // PDF y runs up from the page bottom; the drawing's y runs down from its top.
        Point ToDrawingPoint(PdfPoint point) => new(point.X, page.Height - point.Y);
        DrawingVisual visual = new();
        // Aims for 300 dpi but caps the longer side at 4096 pixels. A 612 by 792 Letter page takes
        // 300/72 ≈ 4.17, giving 2550 by 3300 pixels. A 2000-point page takes 4096/2000 = 2.048
        // instead.
        double scale = Math.Min(300.0 / 72.0, 4096.0 / Math.Max(page.Width, page.Height));
        using (DrawingContext context = visual.RenderOpen())
        {
            context.PushTransform(new ScaleTransform(scale, scale));
            // The clip is pushed after the scale, so it is given in page units and cuts away
            // anything drawn outside the page box.
            context.PushClip(new RectangleGeometry(new Rect(0, 0, page.Width, page.Height)));
            foreach (PdfPath path in paths)
            {
                PathGeometry geometry = new() { FillRule = path.FillingRule == FillingRule.EvenOdd ? FillRule.EvenOdd : FillRule.Nonzero };
                foreach (PdfSubpath subpath in path)
                {
                    // Segments that come before any Move have no figure and are skipped.
                    PathFigure figure = null;
                    foreach (PdfSubpath.IPathCommand command in subpath.Commands)
                    {
                        if (command is PdfSubpath.Move move)
                        {
                            figure = new PathFigure { StartPoint = ToDrawingPoint(move.Location), IsFilled = path.IsFilled };
                            geometry.Figures.Add(figure);
                        }
                        else if (command is PdfSubpath.Line line && figure != null)
                            figure.Segments.Add(new LineSegment(ToDrawingPoint(line.To), true));
                        else if (command is PdfSubpath.CubicBezierCurve curve && figure != null)
                            figure.Segments.Add(new BezierSegment(ToDrawingPoint(curve.FirstControlPoint), ToDrawingPoint(curve.SecondControlPoint), ToDrawingPoint(curve.EndPoint), true));
                        else if (command is PdfSubpath.QuadraticBezierCurve quad && figure != null)
                            figure.Segments.Add(new QuadraticBezierSegment(ToDrawingPoint(quad.ControlPoint), ToDrawingPoint(quad.EndPoint), true));
                        else if (command is PdfSubpath.Close && figure != null)
                            figure.IsClosed = true;
                    }
                }
                geometry.Freeze();
                Brush fill = path.IsFilled ? Paint(path.FillColor) : null;
                Brush stroke = path.IsStroked ? Paint(path.StrokeColor) : null;
                // A floor of 0.1 keeps zero-width strokes visible.
                context.DrawGeometry(fill, stroke == null ? null : new Pen(stroke, Math.Max(.1, path.LineWidth)), geometry);
            }
            // The two pops undo the clip and then the scale, in reverse order of the pushes.
            context.Pop();
            context.Pop();
        }
        // At 96 dpi one device-independent unit is one pixel, so the scaled page size is the
        // bitmap size, rounded up to at least one pixel.
        RenderTargetBitmap rendered = new(Math.Max(1, (int)Math.Ceiling(page.Width * scale)), Math.Max(1, (int)Math.Ceiling(page.Height * scale)), 96, 96, PixelFormats.Pbgra32);
        rendered.Render(visual);
        PngBitmapEncoder png = new();
        png.Frames.Add(BitmapFrame.Create(rendered));
        using MemoryStream stream = new();
        png.Save(stream);
        return stream.ToArray();
    }

    // Every filled or stroked path is drawn, except the rules and shading a table writes itself.
    private static bool IsVectorArtwork(Page page, PdfPath path, IReadOnlyList<TableGrid> tables) =>
        (path.IsFilled || path.IsStroked) && !tables.Any(table => table.Owns(path, page.Height));

    private static Brush? Paint(IColor? color) => ToBrush(color);

    private static IEnumerable<string> InstalledFontNames() => Fonts.SystemFontFamilies.Select(font => font.Source);

    // Characters that XML cannot hold, such as the control codes of unmapped glyphs, are dropped.
    private static string XmlText(string text) => string.Concat(text.EnumerateRunes().Where(rune => rune.Value is 9 or 10 or 13 or (>= 0x20 and < 0xFFFE) or > 0xFFFF));
}
