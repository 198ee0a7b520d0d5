/*
 * Finds horizontal and vertical rules among the straight segments of a PDF path, including each
 * subpath's closing segment, and yields them lazily. Y values are flipped against the page height
 * so they count down from the top.
 */
using System;
using System.Collections.Generic;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Core;

namespace Melbera.Reader;

public static partial class WordExport
{
    private static IEnumerable<Rule> PathRules(PdfPath path, double pageHeight)
    {
        foreach (var subpath in path)
        {
            PdfPoint? start = null;
            PdfPoint? current = null;
            foreach (var command in subpath.Commands)
            {
                PdfPoint? from = null;
                PdfPoint? to = null;
                if (command is PdfSubpath.Move move)
                {
                    // A move only repositions the pen and marks where a later close returns to.
                    start = current = move.Location;
                }
                else if (command is PdfSubpath.Line line)
                {
                    from = line.From;
                    to = line.To;
                    current = line.To;
                }
                else if (command is PdfSubpath.Close && start.HasValue && current.HasValue)
                {
                    from = current;
                    to = start;
                }

                // Other commands, and a close before any move, give no segment and are skipped.
                if (from is not PdfPoint a || to is not PdfPoint b)
                {
                    continue;
                }

                // Example: (10,700) to (110,700.2) on a 792 page is horizontal at 91.9, spanning
                // 10 to 110.
                if (Math.Abs(a.Y - b.Y) <= 0.35 && Math.Abs(a.X - b.X) >= 3)
                {
                    yield return new Rule(true, pageHeight - (a.Y + b.Y) / 2, Math.Min(a.X, b.X), Math.Max(a.X, b.X), path, null, null);
                }
                else if (Math.Abs(a.X - b.X) <= 0.35 && Math.Abs(a.Y - b.Y) >= 3)
                {
                    // After flipping, the higher PDF point becomes the smaller top value.
                    yield return new Rule(false, (a.X + b.X) / 2, pageHeight - Math.Max(a.Y, b.Y), pageHeight - Math.Min(a.Y, b.Y), path, null, null);
                }
            }
        }
    }
}
