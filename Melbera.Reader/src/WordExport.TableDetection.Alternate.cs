/*
 * Detects tables on a PDF page and builds Word (OOXML) markup for them. Ruled tables come from
 * grouping connected vector and raster rules into components, turning each component into a grid
 * of boundaries, merging cells where interior rules are missing, and assigning words to cells by
 * overlap. Unruled tables are then inferred from runs of text lines that share a column layout,
 * and are kept only where no grid already lies. The combined list is filtered and sorted by top
 * edge. AppendWords and Border turn cell words and matched rules into paragraph runs and border
 * elements.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;
using UglyToad.PdfPig.Content;

namespace Melbera.Reader;

public static partial class WordExport
{
    static List<TableGrid> FindTables(Page page, Word[] words, IEnumerable<Rule>? rasterRules = null)
    {
        // Each path contributes its stroke rules, or none when StrokeRules returns null, followed
        // by any raster rules the caller passes in.
        var lines = page.Paths.SelectMany(delegate (UglyToad.PdfPig.Graphics.PdfPath path)
        { return StrokeRules(path) ?? []; }).Concat(rasterRules ?? []).ToArray();
        // Connecting rules compares every pair, and more than 4,000 rules gives no tables at all.
        if (lines.Length > 4_000) { return []; }
        // Union-find over rule indices: each connected pair joins their roots, so each group after
        // the loop is one connected set of rules. Find walks the parents without path compression.
        var parents = Enumerable.Range(0, lines.Length).ToArray();
        int Find(int index)
        {
            while (parents[index] != index) index = parents[index];
            return index;
        }
        for (var i = 0; i < lines.Length; i++) for (var j = i + 1; j < lines.Length; j++)
            if (Connected(lines[i], lines[j])) { parents[Find(j)] = Find(i); }

        var result = new List<TableGrid>();
        // Each component is a candidate table, and grouping by root keeps components in order of
        // their lowest rule index.
        foreach (var component in Enumerable.Range(0, lines.Length).GroupBy(Find))
        {
            var rules = component.Select(delegate (int i) { return lines[i]; }).ToArray();
            var x = Coordinates(rules.Where(delegate (Rule line) { return !line.Horizontal; }).Select(delegate (Rule line) { return line.At; }));
            var y = Coordinates(rules.Where(delegate (Rule line) { return line.Horizontal; }).Select(delegate (Rule line) { return line.At; }));
            // Rejected when an axis has fewer than two positions, when the rules form a single box
            // (2 by 2 positions), or when there are more than 50 columns or 100 rows.
            if (x.Length < 2 || y.Length < 2 || (x.Length == 2 && y.Length == 2)
                || x.Length > 51 || y.Length > 101) continue;
            // Any two adjacent grid lines closer than 8 units reject the whole component.
            if (x.Zip(x.Skip(1)).Any(delegate ((double Left, double Right) pair) { return pair.Right - pair.Left < 8; })
                || y.Zip(y.Skip(1)).Any(delegate ((double Top, double Bottom) pair) { return pair.Bottom - pair.Top < 8; }))
                continue;
            // Require the outer border on every side.
            if (!Covered(rules, true, y[0], x[0], x[^1]) || !Covered(rules, true, y[^1], x[0], x[^1])
                || !Covered(rules, false, x[0], y[0], y[^1]) || !Covered(rules, false, x[^1], y[0], y[^1]))
                continue;

            // A second union-find runs over cells numbered row * columns + column. A cell joins
            // its right or lower neighbour when the rule between them does not cover that cell's
            // edge, which forms merged cells. With 3 columns, cell (1,2) is index 5 and its lower
            // neighbour is 8.
            var columns = x.Length - 1;
            var rows = y.Length - 1;
            var cells = Enumerable.Range(0, columns * rows).ToArray();
            int FindCell(int index)
            {
                while (cells[index] != index) index = cells[index];
                return index;
            }
            for (var row = 0; row < rows; row++) for (var column = 0; column < columns; column++)
            {
                var start = row * columns + column;
                if (column + 1 < columns && !Covered(rules, false, x[column + 1], y[row], y[row + 1])) cells[FindCell(start + 1)] = FindCell(start);
                if (row + 1 < rows && !Covered(rules, true, y[row + 1], x[column], x[column + 1])) cells[FindCell(start + columns)] = FindCell(start);
            }
            var tableCells = new List<TableCell>();
            var complete = true;
            foreach (var cluster in Enumerable.Range(0, cells.Length).GroupBy(FindCell))
            {
                // A cluster's span is its bounding rows and columns. If it holds fewer cells than
                // that rectangle, as an L shape of 3 cells in a 2 by 2 box does, the whole grid is
                // abandoned.
                var r = cluster.Min(delegate (int i) { return i / columns; });
                var c = cluster.Min(delegate (int i) { return i % columns; });
                var rs = cluster.Max(delegate (int i) { return i / columns; }) - r + 1;
                var cs = cluster.Max(delegate (int i) { return i % columns; }) - c + 1;
                if (cluster.Count() != rs * cs) { complete = false; break; }
                var content = words.Where(delegate (Word word)
                {
                    // y[r] is treated as the lower edge and y[r + rs] as the upper edge.
                    var horizontal = Math.Max(0, Math.Min(word.BoundingBox.Right, x[c + cs]) - Math.Max(word.BoundingBox.Left, x[c])); var vertical = Math.Max(0, Math.Min(word.BoundingBox.Top, y[r + rs]) - Math.Max(word.BoundingBox.Bottom, y[r]));
                    // Strict overlap excludes headings that only graze a border, while a real multi-row
                    // wrapped cell still gets every one of its independent text lines.
                    return horizontal > 0.5 && vertical > 0.5;
                }).ToArray();
                tableCells.Add(new TableCell(r, c, rs, cs, content));
            }
            // The grid is also dropped when fewer than two cells have words, or when a non-empty
            // cell reaching the right edge has every word starting at or past the table's
            // horizontal midpoint.
            if (!complete || tableCells.Where(delegate (TableCell cell) { return cell.Words.Length > 0; }).Count() < 2
                || tableCells.Any(delegate (TableCell cell) { return cell.C + cell.Columns == x.Length - 1 && cell.Words.Length > 0 && cell.Words.All(delegate (Word word) { return word.BoundingBox.Left >= (x[0] + x[^1]) / 2; }); })) continue;
            var found = new TableGrid(x, y, rules, [.. tableCells]);
            // A grid that overlaps one already accepted is discarded, so the earlier component
            // wins.
            if (!result.Any(delegate (TableGrid table) { return table.X[0] < found.X[^1] && table.X[^1] > found.X[0] && table.Y[0] < found.Y[^1] && table.Y[^1] > found.Y[0]; }))
                result.Add(found);
        }

        // Unruled detection sees only upright words that are not page header or footer text.
        FindUnruledTables(page, words.Where(delegate (Word word) { return UprightAngle(word.TextOrientation) == 0 && !IsPageHeaderOrFooter(word, page); }).ToArray(), result);
        // Ruled and unruled tables alike stay only if some word from SectionWords passes
        // TableNeighborhood.
        result.RemoveAll(delegate (TableGrid table) { return !SectionWords(page, table).Any(delegate (Word word) { return TableNeighborhood(word, table); }); });
        return [.. result.OrderBy(delegate (TableGrid table) { return table.Y[0]; })];
    }

    /// <summary>
    /// Adds any tables it finds to the given list rather than returning them.
    /// </summary>
    static void FindUnruledTables(Page page, Word[] words, List<TableGrid> tables)
    {
        // Visual lines: words are sorted from the top (largest Bottom), then from the left. A word
        // joins the current line when its bottom is within 2 units of that line's first word;
        // otherwise it starts a new line.
        var ordered = words.OrderByDescending(delegate (Word word) { return word.BoundingBox.Bottom; }).ThenBy(delegate (Word word) { return word.BoundingBox.Left; });
        var lines = new List<List<Word>>();
        foreach (var word in ordered) {
            var last = lines.LastOrDefault();
            if (last is null || Math.Abs(last[0].BoundingBox.Bottom - word.BoundingBox.Bottom) > 2) lines.Add([word]);
            else last.Add(word);
        }
        List<Word[]> Split(List<Word> line)
        {
            var cells = new List<List<Word>>();
            var orderedLine = line.OrderBy(delegate (Word word) { return word.BoundingBox.Left; });
            foreach (var word in orderedLine)
            {
                // A word joins the previous cell when the gap is at most the larger of 12 and 1.2
                // times the word's biggest point size. For 14pt text the limit is 16.8.
                if (cells.Count > 0 && word.BoundingBox.Left - cells[^1][^1].BoundingBox.Right
                    <= Math.Max(12, word.Letters.Max(delegate (Letter letter) { return letter.PointSize; }) * 1.2))
                    cells[^1].Add(word);
                else cells.Add([word]);
            }
            return cells.Select(delegate (List<Word> cell) { return cell.ToArray(); }).ToList();
        }
        // Forming rectangular bands first lets every visual text line stay attached to its
        // column/row without merging independent adjacent tables.
        var split = lines.Select(delegate (List<Word> line) { return Split(line); }).ToArray();
        for (var start = 0; start < split.Length; start++)
        {
            var columns = split[start].Count;
            // A band starts at a line with 2 to 10 cells and grows while the following lines have
            // the same count, up to 100 lines.
            if (columns is < 2 or > 10) continue;
            var end = start + 1;
            while (end < split.Length && split[end].Count == columns && end - start < 100)
            {
                // Coupled rows keep near-equal gaps. Larger spacing is independent content.
                var spacing = lines[end - 1][0].BoundingBox.Bottom - lines[end][0].BoundingBox.Bottom;
                // Spacing between consecutive line bottoms outside 10 to 60 ends the band.
                if (spacing is < 10 or > 60) break;
                // A column breaks the band only when both its left edge and its right edge differ
                // from the start line by more than 4 units, so either left or right alignment is
                // enough.
                if (Enumerable.Range(0, columns).Any(delegate (int column) { return Math.Abs(split[end][column][0].BoundingBox.Left - split[start][column][0].BoundingBox.Left) > 4 && Math.Abs(split[end][column][^1].BoundingBox.Right - split[start][column][^1].BoundingBox.Right) > 4; })) break;
                end++;
            }
            // Require a column that also has an independent body/header word.
            if (end - start < 3
                || !Enumerable.Range(0, columns).Any(delegate (int column) { return Enumerable.Range(start, end - start).Count(delegate (int row) { return Interactive(split[row][column]); }) >= 2; })) continue;
            // Outer column edges sit 3 units outside the outermost text. Inner edges lie halfway
            // between the widest right edge of one column and the leftmost start of the next.
            var xs = new double[columns + 1];
            xs[0] = Enumerable.Range(start, end - start).Min(delegate (int row) { return split[row][0][0].BoundingBox.Left; }) - 3;
            for (var column = 1; column < columns; column++)
                xs[column] = (Enumerable.Range(start, end - start).Max(delegate (int row) { return split[row][column - 1][^1].BoundingBox.Right; })
                    + Enumerable.Range(start, end - start).Min(delegate (int row) { return split[row][column][0].BoundingBox.Left; })) / 2;
            xs[^1] = Enumerable.Range(start, end - start).Max(delegate (int row) { return split[row][^1][^1].BoundingBox.Right; }) + 3;
            // Row positions are measured from the page top (page height minus the average letter
            // baseline), and each row's size is its largest point size.
            var baselines = Enumerable.Range(start, end - start).Select(delegate (int row) { return page.Height - lines[row].SelectMany(delegate (Word word) { return word.Letters; }).Average(delegate (Letter letter) { return letter.StartBaseLine.Y; }); }).ToArray();
            var descent = Enumerable.Range(start, end - start).Select(delegate (int row) { return lines[row].SelectMany(delegate (Word word) { return word.Letters; }).Max(delegate (Letter letter) { return letter.PointSize; }); }).ToArray();
            var ys = new double[end - start + 1];
            // With baselines 100 and 114 and size 10, the edges are 87.5, 102.25 ((100 + 114 -
            // 9.5) / 2) and 120.
            ys[0] = baselines[0] - descent[0] * .95 - 3;
            for (var index = 1; index < baselines.Length; index++)
                ys[index] = (baselines[index - 1] + baselines[index] - descent[index] * .95) / 2;
            ys[^1] = baselines[^1] + descent[^1] * .3 + 3;
            // Bands that leave the page, have a column narrower than 8 units, or overlap any table
            // already listed are skipped.
            if (xs[0] < 0 || ys[0] < 0 || xs[^1] > page.Width || ys[^1] > page.Height
                || xs.Zip(xs.Skip(1)).Any(delegate ((double Left, double Right) pair) { return pair.Right - pair.Left < 8; })
                || tables.Any(delegate (TableGrid table) { return xs[0] < table.X[^1] && xs[^1] > table.X[0] && ys[0] < table.Y[^1] && ys[^1] > table.Y[0]; }))
                continue;
            // Each cell spans one row and one column, and the grid has no rules.
            var cells = Enumerable.Range(start, end - start).SelectMany(delegate (int row) { return Enumerable.Range(0, columns).Select(delegate (int column) { return new TableCell(row - start, column, 1, 1, split[row][column]); }); }).ToArray();
            tables.Add(new TableGrid(xs, ys, [], cells));
            // Together with the loop increment, scanning resumes at the first line after the
            // accepted band.
            start = end - 1;
        }
    }
    /// <summary>
    /// Words are ordered left to right, and each word is split into runs wherever a letter's
    /// FormatKey differs from the first letter of the current run. Only the final run of each word,
    /// except the last word, passes true to Run; all other runs pass false.
    /// </summary>
    static void AppendWords(XElement paragraph, IEnumerable<Word> content)
    {
        var words = content.OrderBy(delegate (Word word) { return word.BoundingBox.Left; }).ToArray();
        for (var index = 0; index < words.Length; index++)
        {
            var part = new List<Letter>();
            foreach (var letter in words[index].Letters)
            {
                if (part.Count > 0 && FormatKey(letter) != FormatKey(part[0]))
                    { paragraph.Add(Run(part, false)); part.Clear(); }
                part.Add(letter);
            }
            if (part.Count > 0) paragraph.Add(Run(part, index < words.Length - 1));
        }
    }
    /// <summary>
    /// Uses the first rule of the given orientation within GridTolerance of the position whose
    /// extent strictly overlaps from to to. When no rule matches, the side gets val "nil".
    /// </summary>
    static XElement Border(TableGrid table, string side, bool horizontal, double at, double from, double to)
    {
        var line = table.Rules.FirstOrDefault(delegate (Rule line) { return line.Horizontal == horizontal && Math.Abs(line.At - at) <= GridTolerance && line.From < to && line.To > from; });
        if (line is null) return new XElement(W + side, new XAttribute(W + "val", "nil"));
        // OOXML border width is a fixed 8th-point scale, not a matrix-scaled PDF unit.
        string color = line.InkColor ?? "000000";
        // The colour starts as the rule's InkColor or black. It then takes the path's fill colour
        // for filled rules and the stroke colour otherwise, with each 0 to 1 component written as
        // two hex digits (0.5 rounds to 128, giving "80"). A NotSupportedException keeps the
        // earlier colour.
        try { // Expanded rule footprints still need the actual black/custom-coloured vector.
            var drawn = line.FilledWidth is not null ? line.Path?.FillColor : line.Path?.StrokeColor;
            if (drawn is not null) { var (r, g, b) = drawn.ToRGBValues(); color = string.Concat(new[] { r, g, b }.Select(delegate (double value) { return ((int)Math.Clamp(Math.Round(value * 255), 0, 255)).ToString("X2"); })); }
        } catch (NotSupportedException) { }
        // Any dash pattern entries give "dashed". The size is the width times 8, clamped to 2 to
        // 96, with a width of 0.5 when none is known; so a 0.5 rule gives 4 and a width of 20
        // clamps to 96.
        return new XElement(W + side, new XAttribute(W + "val", line.Path?.LineDashPattern?.Array.Count > 0 ? "dashed" : "single"),
            new XAttribute(W + "sz", (int)Math.Clamp(Math.Round((line.FilledWidth ?? line.Path?.LineWidth ?? .5) * 8), 2, 96)),
            new XAttribute(W + "color", color), new XAttribute(W + "space", 0));
    }
}
