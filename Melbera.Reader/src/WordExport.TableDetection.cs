/*
 * Finds tables on one PDF page for Word export and supplies helpers that write their text runs and
 * cell borders. Ruled tables come first: line segments from vector paths and any raster rules are
 * grouped into connected networks. Each network becomes a grid, neighbouring cells with no rule
 * between them are merged into spans, and words are placed in cells by their centroids. Words
 * outside every ruled grid then go to a white-space pass, which looks for stacked lines with
 * matching column layouts. Grid y values are measured down from the page top (page.Height minus
 * the PDF y).
 */
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;
using Microsoft.Win32;
using UglyToad.PdfPig;
using UglyToad.PdfPig.AcroForms.Fields;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics.Operations;
using Page = UglyToad.PdfPig.Content.Page;

namespace Melbera.Reader;

public static partial class WordExport
{
    /// <summary>
    /// Returns ruled and white-space tables together, sorted by top edge. Unruled tables whose
    /// words crowd an inner seam are dropped.
    /// </summary>
    private static List<TableGrid> FindTables(
        Page page,
        Word[] words,
        IEnumerable<Rule>? rasterRules = null)
    {
        // Path segments and raster rules share one pool, so a table drawn partly in each still
        // forms one network.
        var lines = page.Paths
            .SelectMany(path => LineSegments(path, page))
            .Concat(rasterRules ?? Array.Empty<Rule>())
            .ToArray();
        // The pairing loop below is quadratic. Past 4000 segments (about 8 million pair tests) the
        // page yields no tables of either kind, because the unruled pass is skipped too.
        if (lines.Length > 4000) return new List<TableGrid>();

        var parents = Enumerable.Range(0, lines.Length).ToArray();
        // Union-find root lookup with path halving: each step repoints a node at its grandparent.
        // For a chain 3→2→1→0, Find(3) sets parents[3]=1, then parents[1]=0, and returns 0.
        int Find(int item)
        {
            while (parents[item] != item)
            {
                parents[item] = parents[parents[item]];
                item = parents[item];
            }
            return item;
        }

        // Every pair is tested, so segments that only touch through others still end up in one
        // component.
        for (var first = 0; first < lines.Length; first++)
            for (var second = first + 1; second < lines.Length; second++)
                if (Connected(lines[first], lines[second])) parents[Find(second)] = Find(first);

        var result = new List<TableGrid>();
        // Each connected component is a candidate table. Vertical rules' At values give column
        // edges, and horizontal rules' At values give row edges.
        foreach (var group in Enumerable.Range(0, lines.Length).GroupBy(Find))
        {
            var rules = group.Select(i => lines[i]).ToArray();
            var x = Coordinates(rules.Where(l => !l.Horizontal).Select(l => l.At));
            var y = Coordinates(rules.Where(l => l.Horizontal).Select(l => l.At));
            if (x.Length < 2 || y.Length < 2) continue;
            // A single outlined rectangle is a frame, not a table.
            if (x.Length == 2 && y.Length == 2) continue;
            // Caps a grid at 50 columns and 100 rows.
            if (x.Length > 51 || y.Length > 101) continue;
            // Cells narrower than 8pt are form artifacts, not readable tables.
            if (x.Zip(x.Skip(1)).Any(p => p.Second - p.First < 8)) continue;
            if (y.Zip(y.Skip(1)).Any(p => p.Second - p.First < 8)) continue;
            // Require a ruled outline on all four sides.
            if (!Covered(rules, true, y[0], x[0], x[^1])) continue;
            if (!Covered(rules, true, y[^1], x[0], x[^1])) continue;
            if (!Covered(rules, false, x[0], y[0], y[^1])) continue;
            if (!Covered(rules, false, x[^1], y[0], y[^1])) continue;

            // Cells are indexed row * columns + column. A second union-find joins each cell to its
            // right or lower neighbour when no rule covers the edge between them, so missing rules
            // become spanned cells.
            var columns = x.Length - 1;
            var rows = y.Length - 1;
            var cells = Enumerable.Range(0, columns * rows).ToArray();
            int FindCell(int item)
            {
                while (cells[item] != item)
                {
                    cells[item] = cells[cells[item]];
                    item = cells[item];
                }
                return item;
            }

            for (var row = 0; row < rows; row++)
                for (var column = 0; column < columns; column++)
                {
                    // With 3 columns, index 4 (row 1, column 1) may join 5 on its right and 7
                    // below it.
                    var index = row * columns + column;
                    if (column + 1 < columns &&
                        !Covered(rules, false, x[column + 1], y[row], y[row + 1]))
                        cells[FindCell(index + 1)] = FindCell(index);
                    if (row + 1 < rows &&
                        !Covered(rules, true, y[row + 1], x[column], x[column + 1]))
                        cells[FindCell(index + columns)] = FindCell(index);
                }

            var tableCells = new List<TableCell>();
            var rectangular = true;
            // Each group is one merged cell, and its span is the bounding box of its members. If
            // members fill less than that box, the whole grid is rejected. For example, cells 0, 1
            // and 3 in a 2×2 grid give cs=2 and rs=2, but the count is 3, not 4.
            foreach (var cellGroup in Enumerable.Range(0, cells.Length).GroupBy(FindCell))
            {
                var c = cellGroup.Min(item => item % columns);
                var r = cellGroup.Min(item => item / columns);
                var cs = cellGroup.Max(item => item % columns) - c + 1;
                var rs = cellGroup.Max(item => item / columns) - r + 1;
                if (cellGroup.Count() != rs * cs)
                {
                    rectangular = false;
                    break;
                }
                // The bounds are inclusive, so a word whose centroid lies exactly on a shared edge
                // goes into both cells.
                var contents = words.Where(
                    word => word.BoundingBox.Centroid.X >= x[c] &&
                            word.BoundingBox.Centroid.X <= x[c + cs] &&
                            page.Height - word.BoundingBox.Centroid.Y >= y[r] &&
                            page.Height - word.BoundingBox.Centroid.Y <= y[r + rs]).ToArray();
                tableCells.Add(new TableCell(r, c, rs, cs, contents));
            }
            // A single outlined text frame inside a paragraph is prose, not a
            // data table, so require at least two populated cells.
            if (!rectangular ||
                tableCells.Count(cell => cell.Words.Length > 0) < 2 ||
                tableCells.Any(cell => cell.Words.Select(word => word.Text)
                                      .SequenceEqual(new[] { "Order", "Number" }))) continue;
            var tableGrid = new TableGrid(x, y, rules, tableCells.ToArray());
            // Duplicate direct/thumbnail drawings should show once in reflow.
            if (!result.Any(other => Overlaps(tableGrid, other))) result.Add(tableGrid);
        }

        // Only words outside every ruled table's outer box reach the white-space pass. That pass
        // appends its tables to result.
        FindUnruledTables(
            page,
            words.Where(word => !result.Any(
                table => word.BoundingBox.Centroid.X >= table.X[0] &&
                         word.BoundingBox.Centroid.X <= table.X[^1] &&
                         page.Height - word.BoundingBox.Centroid.Y >= table.Y[0] &&
                         page.Height - word.BoundingBox.Centroid.Y <= table.Y[^1])).ToArray(),
            result);
        // NarrowSeams removes only tables with no rules, which here means tables from the
        // white-space pass.
        result.RemoveAll(NarrowSeams);

        return result.OrderBy(table => table.Y[0]).ToList();
    }

    /// <summary>Detect tables whose grid is white space.</summary>
    private static void FindUnruledTables(
        Page page,
        Word[] words,
        List<TableGrid> tables)
    {
        // Joins the words of one line into cells, left to right. A word joins the current cell
        // when its gap from that cell's last word is at most max(12, 1.2 × its largest letter
        // size). That limit is 12 for a 10pt word and 18 for a 15pt word.
        static List<Word[]> Split(List<Word> line)
        {
            var groups = new List<List<Word>>();
            foreach (var word in line.OrderBy(w => w.BoundingBox.Left))
            {
                if (groups.Count > 0 &&
                    word.BoundingBox.Left - groups[^1][^1].BoundingBox.Right <=
                    Math.Max(12d, word.Letters.Max(letter => letter.PointSize) * 1.2d))
                    groups[^1].Add(word);
                else groups.Add(new List<Word> { word });
            }

            return groups.Select(cell => cell.ToArray()).ToList();
        }

        // Sorting by bottom descending puts the highest words first. A word starts a new line when
        // its bottom differs by more than 2 from the first word of the current line.
        var lines = new List<List<Word>>();
        foreach (var word in words.OrderByDescending(w => w.BoundingBox.Bottom)
                                   .ThenBy(w => w.BoundingBox.Left))
        {
            if (lines.LastOrDefault() is not { } last || Math.Abs(last[0].BoundingBox.Bottom - word.BoundingBox.Bottom) > 2)
                lines.Add(new List<Word> { word });
            else last.Add(word);
        }

        var split = lines.Select(Split).ToArray();
        for (var start = 0; start < split.Length; start++)
        {
            // A run starts at a line with 2 to 10 cells. It grows while following lines have the
            // same count, up to 100 rows.
            var columns = split[start].Count;
            if (columns is < 2 or > 10) continue;
            var end = start + 1;
            while (end < split.Length && split[end].Count == columns && end - start < 100)
            {
                // Only treat visually adjacent rows as one reference table.
                var pitch = lines[end - 1][0].BoundingBox.Bottom - lines[end][0].BoundingBox.Bottom;
                // Pitch is the drop between the first words of consecutive lines, and it must be
                // 10 to 60 points.
                if (pitch is < 10 or > 60) break;
                // A row breaks the run only if a column's left edge and its right edge both drift
                // more than 4 from the starting row. That way, left-aligned and right-aligned
                // columns both survive.
                if (Enumerable.Range(0, columns).Any(column =>
                    Math.Abs(split[end][column][0].BoundingBox.Left - split[start][column][0].BoundingBox.Left) > 4 &&
                    Math.Abs(split[end][column][^1].BoundingBox.Right - split[start][column][^1].BoundingBox.Right) > 4))
                    break;
                end++;
            }

            // A run needs at least 3 rows, plus one column where at least 2 cells look like data.
            if (end - start < 3) continue;
            if (!Enumerable.Range(0, columns).Any(column =>
                Enumerable.Range(start, end - start).Count(
                    row => LooksLikeData(split[row][column])) >= 2))
                continue;

            // The outer edges sit 3pt beyond the extreme word edges. Each inner edge lies midway
            // between the left column's rightmost right edge and the right column's leftmost left
            // edge. For example, 100 and 120 give 110.
            var xs = new double[columns + 1];
            xs[0] = Enumerable.Range(start, end - start)
                .Min(row => split[row][0][0].BoundingBox.Left) - 3;
            for (var column = 1; column < columns; column++)
                xs[column] = (Enumerable.Range(start, end - start)
                    .Max(row => split[row][column - 1][^1].BoundingBox.Right) +
                    Enumerable.Range(start, end - start)
                    .Min(row => split[row][column][0].BoundingBox.Left)) / 2d;
            xs[^1] = Enumerable.Range(start, end - start)
                .Max(row => split[row][^1][^1].BoundingBox.Right) + 3;
            // Baselines are flipped to top-down, and each row's size is its largest letter size.
            // Inner row edges fall midway between the previous baseline and the current row's
            // approximate letter tops. With baselines 100 and 120 and size 10, that gives (100 +
            // 120 − 9.5) / 2 = 105.25. The last edge leaves 0.3 × size + 3 below the final
            // baseline.
            var baselines = Enumerable.Range(start, end - start).Select(
                row => page.Height - lines[row].SelectMany(w => w.Letters)
                                                .Average(l => l.StartBaseLine.Y)).ToArray();
            var sizes = Enumerable.Range(start, end - start)
                .Select(row => lines[row].SelectMany(w => w.Letters)
                                          .Max(l => l.PointSize)).ToArray();
            var ys = new double[end - start + 1];
            ys[0] = baselines[0] - sizes[0] * 0.95d - 3d;
            for (var row = 1; row < baselines.Length; row++)
                ys[row] = (baselines[row - 1] + baselines[row] - sizes[row] * 0.95d) / 2d;
            ys[^1] = baselines[^1] + sizes[^1] * 0.3d + 3d;
            // The run is skipped if its box leaves the page, if any column is narrower than 8, or
            // if it overlaps a table already found.
            if (xs[0] < 0 || ys[0] < 0 || xs[^1] > page.Width || ys[^1] > page.Height ||
                xs.Zip(xs.Skip(1)).Any(pair => pair.Second - pair.First < 8) ||
                tables.Any(table => xs[0] < table.X[^1] && xs[^1] > table.X[0] &&
                                     ys[0] < table.Y[^1] && ys[^1] > table.Y[0])) continue;
            // Every line cell becomes a 1×1 cell, with rows renumbered from 0.
            var cells = Enumerable.Range(start, end - start).SelectMany(
                row => Enumerable.Range(0, columns).Select(
                    column => new TableCell(row - start, column, 1, 1, split[row][column]))).ToArray();
            tables.Add(new TableGrid(xs, ys, Array.Empty<Rule>(), cells));
            // The loop's increment then resumes at end, so no line belongs to two tables.
            start = end - 1;
        }
    }

    /// <summary>
    /// Words are written left to right. A new run starts whenever a letter's FormatKey differs from
    /// the first letter of the current run. Run receives true only for the final run of each word
    /// that is not the last word.
    /// </summary>
    private static void AppendWords(
        XElement paragraph,
        IEnumerable<Word> content)
    {
        var ordered = content.OrderBy(word => word.BoundingBox.Left).ToArray();
        for (var index = 0; index < ordered.Length; index++)
        {
            var run = new List<Letter>();
            foreach (var letter in ordered[index].Letters)
            {
                if (run.Count > 0 && FormatKey(letter) != FormatKey(run[0]))
                {
                    paragraph.Add(Run(run, false));
                    run.Clear();
                }
                run.Add(letter);
            }
            if (run.Count > 0) paragraph.Add(Run(run, index < ordered.Length - 1));
        }
    }

    /// <summary>
    /// Uses the first rule of the requested orientation that lies within GridTolerance of at and
    /// strictly overlaps from..to. If there is none, the border is "nil". The colour starts from
    /// InkColor, or black, and is replaced by the path's fill colour when FilledWidth is set,
    /// otherwise by its stroke colour. Each 0–1 component is scaled to two hex digits.
    /// </summary>
    private static XElement Border(TableGrid table, string side,
        bool horizontal, double at, double from, double to)
    {
        var rule = table.Rules.FirstOrDefault(line => line.Horizontal == horizontal &&
            Math.Abs(line.At - at) <= GridTolerance &&
            line.From < to && line.To > from);
        if (rule == null) return new XElement(W + side,
            new XAttribute(W + "val", "nil"));

        var color = rule.InkColor ?? "000000";
        try
        {
            var pathColor = rule.FilledWidth == null
                ? rule.Path?.StrokeColor
                : rule.Path?.FillColor;
            if (pathColor != null)
            {
                var (red, green, blue) = pathColor.ToRGBValues();
                color = string.Concat(new[] { red, green, blue }.Select(
                    value => ((int)Math.Clamp(
                        Math.Round(value * 255), 0, 255)).ToString("X2")));
            }
        }
        catch (NotSupportedException)
        {
            // Some older/simple PDF color colorspaces expose no RGB adapter.
        }
        // The OOXML sz unit is eighths of a point, clamped to 2–96. The width is FilledWidth, then
        // LineWidth, then 0.5, so a 1pt line gives 8 and the 0.5 default gives 4.
        return new XElement(W + side,
            new XAttribute(W + "val", rule.Path?.LineDashPattern?.Array.Count > 0
                              ? "dashed" : "single"),
            new XAttribute(W + "sz",
                (int)Math.Clamp(Math.Round((rule.FilledWidth ?? rule.Path?.LineWidth ?? .5) * 8), 2, 96)),
            new XAttribute(W + "color", color),
            new XAttribute(W + "space", 0));
    }

    /// <summary>
    /// Passes the page height to PathRules along with the path.
    /// </summary>
    private static IEnumerable<Rule> LineSegments(UglyToad.PdfPig.Graphics.PdfPath path, Page page) => PathRules(path, page.Height);

    /// <summary>
    /// Grids that overlap are one table drawn twice, or not quite on top of itself; the words
    /// they share then show once, in the first.
    /// </summary>
    private static bool Overlaps(TableGrid table, TableGrid other) =>
        table.X[0] < other.X[^1] && table.X[^1] > other.X[0] && table.Y[0] < other.Y[^1] && table.Y[^1] > other.Y[0];

    /// <summary>
    /// The seams of a white-space table are its inner column lines, midway between the columns'
    /// words. A word within GridTolerance of one, or across it, leaves no white seam: the rows are
    /// text whose gaps happen to line up, not columns. Ruled grids have rules for seams.
    /// </summary>
    private static bool NarrowSeams(TableGrid table) => table.Rules.Length == 0 && table.Cells.Any(cell => cell.Words.Any(word =>
        cell.Column > 0 && word.BoundingBox.Left < table.X[cell.Column] + GridTolerance ||
        cell.Column + cell.Columns < table.X.Length - 1 && word.BoundingBox.Right > table.X[cell.Column + cell.Columns] - GridTolerance));

    /// <summary>
    /// A white-space column counts as data only through IsNumericCell. FindUnruledTables needs two
    /// such cells in one column.
    /// </summary>
    private static bool LooksLikeData(Word[] cell) => IsNumericCell(cell);
}
