/*
 * Keeps a JSON library of stamp definitions (or, with the signatures flag, signatures only) on
 * disk and mirrors it in memory, and turns positioned words into a text table for copying as TSV
 * or HTML. Load reads the file; Upsert, Delete and Import build a new list and hand it to Commit,
 * which validates it, writes it and only then replaces the in-memory list. ReadFile and WriteFile
 * enforce the same format tag, 100-item and 30 MB limits for import and export. TableText groups
 * words into lines by vertical centre, then splits every line into columns at the gaps found in
 * the line with the most gaps.
 */
using System.Text.Json;

namespace Melbera.Reader;

public class StampLibraryStore
{
    /// <summary>
    /// Get-only properties are left out of the written file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, IgnoreReadOnlyProperties = true };
    private readonly string path;
    private readonly List<StampDefinition> items = [];
    private readonly Action<StampDefinition> validate;
    private readonly Func<string, StampDefinition> importImage;
    private readonly bool signatures;
    /// <summary>
    /// Set when the last Load threw; while set, Commit refuses to write so the unreadable file on
    /// disk is not overwritten.
    /// </summary>
    private bool loadFailed;
    /// <summary>
    /// When no path is given, the default file name is chosen by the signatures flag.
    /// </summary>
    public StampLibraryStore(Action<StampDefinition> validate, Func<string, StampDefinition> importImage, string? storagePath = null, bool signatures = false)
    { this.validate = validate; this.importImage = importImage; this.signatures = signatures; path = storagePath ?? ApplicationStorage.Current.FilePath(signatures ? "signatures.json" : "stamps.json"); }
    public bool IsSignatureLibrary => signatures;
    public IReadOnlyList<StampDefinition> Items => items.AsReadOnly();
    /// <summary>
    /// A missing file loads as an empty library and clears the failure flag; on any exception the
    /// previous items stay, the flag is set and the exception is rethrown.
    /// </summary>
    public void Load()
    {
        try
        { var values = File.Exists(path) ? ReadFile(path, signatures, validate) : Array.Empty<StampDefinition>(); items.Clear(); items.AddRange(values); loadFailed = false; }
        catch { loadFailed = true; throw; }
    }
    protected static StampDefinition[] ReadFile(string source, bool signatures, Action<StampDefinition> validate)
    {
        // The size is checked before the text is read, so an oversized file is never loaded into
        // memory.
        if (new FileInfo(source).Length > 30_000_000) throw new InvalidDataException("Il file dei timbri può occupare al massimo 30 MB.");
        var file = JsonSerializer.Deserialize<StampFile>(File.ReadAllText(source)) ?? throw new InvalidDataException("File timbri non valido.");
        // Rejects a wrong format tag for this library kind, any version but 1, a missing or null
        // entry, more than 100 entries, or duplicate Ids.
        if (file.Format != (signatures ? "MELBERA-SIGNATURES" : "MELBERA-STAMPS") || file.Version != 1 || file.Stamps == null || file.Stamps.Length > 100 || file.Stamps.Any(s => s is null)
            || file.Stamps.Select(s => s.Id).Distinct().Count() != file.Stamps.Length)
            throw new InvalidDataException(signatures ? "Formato firme non riconosciuto. Usa un file .nexorasign esportato da MELBERA." : "Formato timbri non riconosciuto. Usa un file .nexorastamp esportato da MELBERA.");
        // The injected validator signals a bad entry by throwing; nothing here catches it.
        foreach (var stamp in file.Stamps) validate(stamp);
        if (signatures && file.Stamps.Any(s => !s.IsSignature)) throw new InvalidDataException("La libreria contiene elementi che non sono firme.");
        return file.Stamps;
    }
    /// <summary>
    /// Every change goes through here, so the 100-item limit, validation and the signatures-only
    /// rule hold for the saved file.
    /// </summary>
    private void Commit(IEnumerable<StampDefinition> next)
    {
        if (loadFailed) throw new IOException("La libreria non è leggibile. Ripristina il file " + Path.GetFileName(path) + " prima di modificarla; il file attuale viene conservato.");
        var values = next.ToArray();
        foreach (var stamp in values) validate(stamp);
        if (signatures && values.Any(s => !s.IsSignature)) throw new InvalidDataException("Questa libreria può contenere solo firme.");
        if (values.Length > 100) throw new InvalidOperationException("La libreria può contenere al massimo 100 timbri.");
        // The file is written before the in-memory list changes, so a failed write leaves items
        // matching what is on disk.
        Write(path, values, signatures);
        items.Clear(); items.AddRange(values);
    }
    public void Upsert(StampDefinition stamp)
    {
        // Works on a copy so items is untouched if Commit throws; an existing Id is replaced in
        // place, keeping its position.
        var copy = items.ToList();
        var i = copy.FindIndex(s => s.Id == stamp.Id);
        if (i < 0) copy.Add(stamp); else copy[i] = stamp;
        Commit(copy);
    }
    /// <summary>
    /// An unknown id leaves the list unchanged but still rewrites the file.
    /// </summary>
    public void Delete(Guid id) => Commit(items.Where(s => s.Id != id));
    public IReadOnlyList<StampDefinition> Import(string source)
    {
        // Library files are chosen by extension, case-insensitively; any other path goes to the
        // image importer as a single new entry.
        var incoming = Path.GetExtension(source).Equals(".nexorastamp", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(source).Equals(".nexorasign", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(source).Equals(".json", StringComparison.OrdinalIgnoreCase)
            ? ReadFile(source, signatures, validate) : [importImage(source)];
        var copy = items.ToList(); var added = new List<StampDefinition>();
        foreach (var stamp in incoming)
        {
            // An entry equal under == to one already present is reported as added but not stored
            // twice.
            if (copy.Any(s => s == stamp)) { added.Add(stamp); continue; }
            // A different entry with a clashing Id is kept as a copy with a fresh Id and a marked
            // name, so imports never overwrite existing items.
            var copied = copy.Any(s => s.Id == stamp.Id) ? stamp with { Id = Guid.NewGuid(), Name = stamp.Name + " (importato)" } : stamp;
            copy.Add(copied); added.Add(copied);
        }
        Commit(copy); return added;
    }
    /// <summary>
    /// Writes to an arbitrary path without touching this library's own file or items.
    /// </summary>
    public void ExportSelection(string destination, IEnumerable<StampDefinition> stamps) => WriteFile(destination, stamps, signatures, validate);
    protected static void WriteFile(string destination, IEnumerable<StampDefinition> stamps, bool signatures, Action<StampDefinition> validate)
    {
        var values = stamps.ToArray();
        foreach (var stamp in values) validate(stamp);
        // Export also checks Id uniqueness, which Commit leaves out because Upsert and Import
        // already keep Ids distinct.
        if (values.Length > 100 || values.Select(s => s.Id).Distinct().Count() != values.Length) throw new InvalidDataException("La libreria deve contenere al massimo 100 timbri con identificativi distinti.");
        if (signatures && values.Any(s => !s.IsSignature)) throw new InvalidDataException("Esporta soltanto firme nella libreria firme.");
        Write(destination, values, signatures);
    }
    private static void Write(string destination, StampDefinition[] values, bool signatures)
    {
        destination = Path.GetFullPath(destination);
        var json = JsonSerializer.Serialize(new StampFile(signatures ? "MELBERA-SIGNATURES" : "MELBERA-STAMPS", 1, values), JsonOptions);
        // The limit is measured in UTF-8 bytes, matching the size check ReadFile applies to the
        // file on disk.
        if (System.Text.Encoding.UTF8.GetByteCount(json) > 30_000_000) throw new InvalidDataException("La libreria supera il limite di 30 MB.");
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The JSON goes to a uniquely named temp file in the same folder and then replaces or
        // becomes the target, so a failed write never leaves a half-written library; the finally
        // removes the temp file if either step throws.
        try { File.WriteAllText(temp, json); if (File.Exists(destination)) File.Replace(temp, destination, null); else File.Move(temp, destination); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}

public sealed record TableText(string[][] Rows, bool HasGrid)
{
    /// <summary>
    /// The original words, kept so callers can trace cells back to page positions.
    /// </summary>
    public IReadOnlyList<PositionedText> SourceWords { get; init; } = Array.Empty<PositionedText>();
    public int ColumnCount => Rows.Length == 0 ? 0 : Rows[0].Length;

    public static string CellText(IEnumerable<PositionedText> words) =>
        string.Join("\n", Lines(words).Select(line => string.Join(" ", line.OrderBy(w => w.Bounds.Left).Select(w => w.Text))));

    /// <summary>
    /// A word joins the last line when its vertical centre lies within max(3, half the smaller
    /// height) of that line's first word; heights 10 and 12 give a tolerance of 5, so centres 20
    /// and 24 share a line.
    /// </summary>
    private static List<List<PositionedText>> Lines(IEnumerable<PositionedText> words)
    {
        var lines = new List<List<PositionedText>>();
        foreach (var word in words.OrderBy(w => w.Bounds.Top + w.Bounds.Height / 2).ThenBy(w => w.Bounds.Left))
        {
            var line = lines.LastOrDefault();
            if (line == null || Math.Abs(line[0].Bounds.Top + line[0].Bounds.Height / 2 - word.Bounds.Top - word.Bounds.Height / 2) > Math.Max(3, Math.Min(line[0].Bounds.Height, word.Bounds.Height) * .5))
            { lines.Add(new() { word }); }
            else line.Add(word);
        }
        return lines;
    }

    public static TableText Infer(IEnumerable<PositionedText> words, double gap = 16)
    {
        var all = words.ToArray(); var lines = Lines(all);
        if (lines.Count == 0) return new(Array.Empty<string[]>(), false);
        // Each gap of at least gap between neighbouring words becomes a cut at its midpoint, taken
        // from the line with the most gaps; for ties the topmost such line wins, since the sort is
        // stable. A word ending at 100 followed by one starting at 130 gives a cut at 115.
        var cuts = lines.Select(line =>
        {
            var ordered = line.OrderBy(w => w.Bounds.Left).ToArray();
            return ordered.Zip(ordered.Skip(1)).Where(p => p.Second.Bounds.Left - p.First.Bounds.Right >= gap)
                .Select(p => (p.First.Bounds.Right, p.Second.Bounds.Left)).ToArray();
        }).ToArray().OrderByDescending(g => g.Length).First().Select(g => (g.Left + g.Right) / 2).ToArray();
        // Each word falls in the column whose cuts enclose its horizontal centre, so every line
        // yields exactly cuts.Length + 1 cells, empty ones included.
        return new(lines.Select(line => Enumerable.Range(0, cuts.Length + 1).Select(column => CellText(line.Where(w =>
        {
            double x = w.Bounds.Left + w.Bounds.Width / 2;
            return (column == 0 || x >= cuts[column - 1]) && (column == cuts.Length || x < cuts[column]);
        }))).ToArray()).ToArray(), false) { SourceWords = all };
    }

    /// <summary>
    /// Text starting with =, +, - or @ counts as a formula unless it reads as a plain number such
    /// as -12,5, +3 % or 5 €.
    /// </summary>
    private static bool Formula(string text) =>
        text.TrimStart() is { Length: > 0 } value && "=+-@".Contains(value[0]) && !System.Text.RegularExpressions.Regex.IsMatch(value, @"^[+-]?\d[\d.,\s]*(%|\s*€)?$");
    /// <summary>
    /// Formula-like cells get a leading apostrophe; cells holding a tab, line break or quote are
    /// wrapped in quotes with inner quotes doubled.
    /// </summary>
    public string ToTsv() => string.Join("\r\n", Rows.Select(row => string.Join("\t", row.Select(cell =>
    { string value = (Formula(cell) ? "'" : "") + cell; return value.IndexOfAny(['\t', '\r', '\n', '"']) < 0 ? value : $"\"{value.Replace("\"", "\"\"")}\""; }))));
    /// <summary>
    /// Formula-like cells and digit strings with a leading zero such as 007 are marked as text so a
    /// spreadsheet keeps them verbatim; line breaks become in-cell breaks.
    /// </summary>
    private string HtmlFragment() => "<table border=\"1\">" + string.Concat(Rows.Select(row => "<tr>" + string.Concat(row.Select(cell => $"<td{(Formula(cell) || System.Text.RegularExpressions.Regex.IsMatch(cell, @"^0\d+$") ? " style=\"mso-number-format:'\\@'\"" : "")}>" + System.Net.WebUtility.HtmlEncode(Formula(cell) ? "'" + cell : cell).Replace("\r", "").Replace("\n", "<br style=\"mso-data-placement:same-cell\">") + "</td>")) + "</tr>")) + "</table>";
    public string ToHtml() => $"<html><head><meta charset=\"utf-8\"></head><body>{HtmlFragment()}</body></html>";
    public string ToClipboardHtml()
    {
        string body = HtmlFragment();
        const string Template = "Version:1.0\r\nStartHTML:{0:0000000000}\r\nEndHTML:{1:0000000000}\r\nStartFragment:{2:0000000000}\r\nEndFragment:{3:0000000000}\r\n";
        // The header uses zero-padded ten-digit offsets, so its byte length is the same for any
        // values: 105 bytes, which makes htmlStart 105 and, after the 67-byte prefix,
        // fragmentStart 172.
        int htmlStart = System.Text.Encoding.UTF8.GetByteCount(string.Format(System.Globalization.CultureInfo.InvariantCulture, Template, 0, 0, 0, 0));
        int fragmentStart = htmlStart + System.Text.Encoding.UTF8.GetByteCount("<html><head><meta charset=\"utf-8\"></head><body><!--StartFragment-->");
        int fragmentEnd = fragmentStart + System.Text.Encoding.UTF8.GetByteCount(body);
        // The second value is the end of the whole HTML after the closing fragment marker; all
        // offsets count UTF-8 bytes, not characters.
        string header = string.Format(System.Globalization.CultureInfo.InvariantCulture, Template,
            htmlStart,
            fragmentEnd + System.Text.Encoding.UTF8.GetByteCount("<!--EndFragment--></body></html>"),
            fragmentStart, fragmentEnd);
        return header + "<html><head><meta charset=\"utf-8\"></head><body><!--StartFragment-->" + body + "<!--EndFragment--></body></html>";
    }
}
