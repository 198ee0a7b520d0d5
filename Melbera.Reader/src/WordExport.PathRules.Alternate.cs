using System;
using System.Collections.Generic;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics;

namespace Melbera.Reader;

public static partial class WordExport
{
    // Stroked path: centreline segments only (containment makes width moot).
    static IEnumerable<Rule> PathRules(PdfPath path, double height)
    {
        // The cast works because PdfPath derives from a list of subpaths; each subpath is walked
        // separately, so segments never join across subpaths.
        foreach (var sub in (List<PdfSubpath>)path)
        {
            // Start and cursor stay null until the first Move, so a Close before any Move yields
            // no segment.
            PdfPoint? start = null, cursor = null;
            // Walk the subpath as a sequence of line segments, from each Move.
            foreach (var cmd in sub.Commands)
            {
                // Both ends stay null for curves and other commands, so the check below skips
                // them.
                PdfPoint? from = null, to = null;
                // A Move only repositions; it never produces a segment itself.
                if (cmd is PdfSubpath.Move mv) { cursor = start = mv.Location; }
                else if (cmd is PdfSubpath.Line l) { from = l.From; to = l.To; cursor = l.To; }
                else if (cmd is PdfSubpath.Close && start.HasValue && cursor.HasValue) { from = cursor; to = start; }
                // Rule coordinates flip Y with page height, so a line at PDF y=100 on a 792-point
                // page sits at 692.
                if (from is not { } f || to is not { } tp) continue; // curves etc. don't form tables
                // Nearly-flat segment => horizontal rule; nearly-vertical => vertical rule.
                if (Math.Abs(f.Y - tp.Y) <= 0.35 && Math.Abs(f.X - tp.X) >= 3)
                    yield return new Rule(true, height - (f.Y + tp.Y) / 2,
                        Math.Min(f.X, tp.X), Math.Max(f.X, tp.X), path, null, null);
                else if (Math.Abs(f.X - tp.X) <= 0.35 && Math.Abs(f.Y - tp.Y) >= 3)
                    yield return new Rule(false, (f.X + tp.X) / 2,
                        height - Math.Max(f.Y, tp.Y),
                        height - Math.Min(f.Y, tp.Y), path, null, null);
            }
        }
    }
}
