using System;
using System.Linq;
using UglyToad.PdfPig.Core;
using PdfPath = UglyToad.PdfPig.Graphics.PdfPath;
using Word = UglyToad.PdfPig.Content.Word;

namespace Melbera.Reader
{
    public static partial class WordExport
    {
        /// <summary>
        /// A straight rule taken from a page's graphics: its direction, the position
        /// across it, where it runs from and to, the path it came from, and an
        /// optional filled width and ink colour.
        /// </summary>
        private sealed record Rule(
            bool Horizontal,
            double At,
            double From,
            double To,
            PdfPath Path,
            double? FilledWidth = null,
            string? InkColor = null);

        /// <summary>
        /// A cell's place in its grid, the index of its top-left corner along each
        /// axis and how many rows and columns it spans, and the words that fall
        /// inside it.
        /// </summary>
        private sealed record TableCell(int Row, int Column, int Rows, int Columns, Word[] Words);

        /// <summary>
        /// One table on a page: the positions of its grid lines, the rules that
        /// draw them, and its cells.
        /// </summary>
        private sealed record TableGrid(double[] X, double[] Y, Rule[] Rules, TableCell[] Cells)
        {
            /// <summary>The outer grid lines, top-down in page points.</summary>
            public PageTextBounds Bounds => new(X[0], Y[0], X[^1] - X[0], Y[^1] - Y[0]);

            /// <summary>
            /// Whether a word's centre lies strictly inside the table's outer grid
            /// lines, with the page's height turning PDF coordinates top-down.
            /// </summary>
            public bool Contains(Word word, double pageHeight)
            {
                var x = word.BoundingBox.Centroid.X;
                // PDF y grows upward, so subtracting from the page height makes it top-down like
                // the grid's Y values. For example, height 792 and centroid 700 give 92.
                var y = pageHeight - word.BoundingBox.Centroid.Y;
                // X and Y are taken as ascending, so their ends are the outer edges. A centre
                // lying exactly on an edge line counts as outside.
                return x > X[0] && x < X[^1] && y > Y[0] && y < Y[^1];
            }

            /// <summary>
            /// Whether one of the page's graphics is one of the table's own rules, and so
            /// not a vector to draw on its own: it is made of straight segments only,
            /// each on a grid line and within the grid's edges.
            /// </summary>
            public bool Owns(PdfPath path, double pageHeight)
            {
                // A grid without rules owns no path.
                if (Rules.Length == 0) return false;
                var segments = PathRules(path, pageHeight).ToArray();
                // Any command other than move, line or close (such as a curve) makes the path a
                // drawing rather than a rule, and so do paths with no segments.
                if (segments.Length == 0 || path.Any(sub => sub.Commands.Any(
                    command => command is not PdfSubpath.Move and not PdfSubpath.Line and not PdfSubpath.Close)))
                    return false;
                // Each segment must lie within GridTolerance of some grid line across it, and its
                // span must stay inside the outer edges widened by that tolerance.
                return segments.All(line => line.Horizontal
                    ? Y.Any(y => Math.Abs(y - line.At) <= GridTolerance)
                      && line.From >= X[0] - GridTolerance && line.To <= X[^1] + GridTolerance
                    : X.Any(x => Math.Abs(x - line.At) <= GridTolerance)
                      && line.From >= Y[0] - GridTolerance && line.To <= Y[^1] + GridTolerance);
            }
        }
    }
}
