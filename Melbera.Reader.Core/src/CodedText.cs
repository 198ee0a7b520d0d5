/*
 * Keeps user-defined code/text pairs in a JSON file tagged with a format name and version; Load
 * reads it, and Save and Delete both go through Commit. Validate applies the same count,
 * identifier, normalization and uniqueness rules when reading and before every write. Commit
 * writes the whole list, sorted by code, to a temporary file and swaps it in. It changes the
 * in-memory array only after that succeeds, and it refuses to run after a failed Load.
 */
using System.IO;
using System.Text.Json;

namespace Melbera.Reader;

public sealed record CodedText(Guid Id, string Code, string Text);

public sealed record CodedTextFile(string Format, int Version, CodedText[] Texts);

/// <summary>Libreria locale persistente dei codici testuali riutilizzabili.</summary>
public sealed class CodedTextLibrary
{
    static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    readonly string path;
    CodedText[] items;
    /// <summary>
    /// Set when the last Load threw and cleared by a successful one; Commit refuses to write while
    /// it is set.
    /// </summary>
    bool loadFailed;

    public CodedTextLibrary(string? storagePath = null)
    {
        path = Path.GetFullPath(storagePath ?? ApplicationStorage.Current.FilePath("texts.json"));
        items = [];
    }

    /// <summary>
    /// Wraps the current array; since Commit and Load replace the array rather than editing it, a
    /// list obtained earlier keeps showing the old contents.
    /// </summary>
    public IReadOnlyList<CodedText> Items { get => Array.AsReadOnly(items); }

    public void Load()
    {
        try
        {
            CodedText[] next = [];
            if (File.Exists(path))
            {
                if (new FileInfo(path).Length > 4_000_000)
                    throw new InvalidDataException("La libreria dei testi supera il limite di 4 MB.");
                var file = JsonSerializer.Deserialize<CodedTextFile>(File.ReadAllText(path));
                if (file is null || file.Format != "MELBERA-TEXTS" || file.Version != 1 || file.Texts is null)
                    throw new InvalidDataException("Formato della libreria testi non riconosciuto.");
                next = file.Texts;
                Validate(next);
            }
            items = next;
            loadFailed = false;
        }
        catch { loadFailed = true; throw; }
    }

    /// <summary>Salva un nuovo testo oppure corregge quello selezionato senza cambiarne l'identificativo.</summary>
    public CodedText Save(Guid? id, string code, string text)
    {
        // Building the record first means invalid code or text is rejected before the identifier
        // is checked; an existing id is kept, so editing never changes it.
        var item = new CodedText(id ?? Guid.NewGuid(), NormalizeCode(code), NormalizeText(text));
        if (id.HasValue && !items.Any(t => t.Id == id)) throw new InvalidOperationException("Il testo non è più nella libreria. Creane uno nuovo.");
        Commit(items.Where(t => t.Id != item.Id).Append(item));
        return item;
    }

    public void Delete(Guid id) => Commit(items.Where(t => t.Id != id));

    public static string NormalizeCode(string? code)
    {
        code = (code ?? "").Trim().ToUpperInvariant();
        if (code.Length is < 1 or > 64 || code.Any(char.IsControl))
            throw new ArgumentException("Inserisci un codice da 1 a 64 caratteri, per esempio NOME o INDIRIZZO.");
        return code;
    }

    static string NormalizeText(string? text)
    {
        // Line endings become \n, so "a\r\nb\r" becomes "a\nb\n" and then "a\nb" after trailing
        // whitespace is trimmed; only \n and \t pass the control-character check.
        text = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd();
        if (string.IsNullOrWhiteSpace(text) || text.Length > 50_000 || text.Any(c => char.IsControl(c) && c is not ('\n' or '\t')))
            throw new ArgumentException("Inserisci un testo valido, fino a 50.000 caratteri.");
        return text;
    }

    static void Validate(CodedText[] next)
    {
        if (next.Length > 500 || next.Any(t => t is null || t.Id == Guid.Empty) || next.Select(t => t.Id).Distinct().Count() != next.Length)
            throw new InvalidDataException("Libreria testi non valida: sono consentiti al massimo 500 testi con identificativi distinti.");
        // A stored entry is valid only if normalizing it again returns the same string, so a
        // lowercase code or a text with trailing spaces in the file is rejected.
        foreach (var t in next) if (NormalizeCode(t.Code) != t.Code || NormalizeText(t.Text) != t.Text) throw new InvalidDataException("Un testo memorizzato non è valido.");
        if (next.Select(t => t.Code).Distinct(StringComparer.OrdinalIgnoreCase).Count() != next.Length)
            throw new InvalidDataException("Questo codice è già utilizzato. Selezionalo nell’elenco per modificarne il testo.");
    }

    void Commit(IEnumerable<CodedText> next)
    {
        if (loadFailed) throw new IOException("La libreria non è leggibile. Ripristina texts.json prima di modificarla; il file attuale viene conservato.");
        var value = next.OrderBy(t => t.Code, StringComparer.OrdinalIgnoreCase).ToArray();
        Validate(value);
        string data = JsonSerializer.Serialize(new CodedTextFile("MELBERA-TEXTS", 1, value), JsonOptions);
        if (System.Text.Encoding.UTF8.GetByteCount(data) > 4_000_000)
            throw new InvalidDataException("La libreria dei testi supera il limite di 4 MB.");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, data);
            // File.Replace needs an existing destination, so the first save moves the temporary
            // file instead.
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            items = value;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
