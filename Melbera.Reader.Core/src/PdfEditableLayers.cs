using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Melbera.Reader;

/// <summary>
/// Takes the editable layer that PdfObjectWriter appends back off a PDF: the additions stored
/// under a catalog key, from v1 to v4, and the marked content streams that draw them.
/// </summary>
public static class PdfEditableLayers
{
    /// <summary>
    /// Finalized, signed and protected files open as they are, with no additions. A layer whose
    /// items or fonts fail validation is left drawn, and its message becomes the read-only reason.
    /// </summary>
    public static (byte[] Background, IEnumerable<TextAddition> Items, string? ReadOnlyReason, bool Signed, bool AllowsCopy, string?[]? Access, bool CanCreateWorkingCopy)
        Prepare(byte[] bytes, Action<TextAddition, int> validate, Action<TextAddition[]> validateFonts)
    {
        bool allowsCopy, finalized, signed, encrypted;
        using (var document = PdfPermissions.Open(bytes))
        {
            allowsCopy = document.SecuritySettings.PermitExtractContent;
            finalized = PdfFinalization.IsFinalized(document);
            signed = Signed(document);
            encrypted = PdfPermissions.IsEncrypted(document);
        }
        if (finalized) return (bytes, [], PdfFinalization.Reason, false, false, null, true);
        if (signed || encrypted) return (bytes, [], signed ? null : "PDF protetto dall’autore: modifica disabilitata.", signed, allowsCopy, null, false);
        try
        {
            var (background, items, access) = Decode(bytes, validate, validateFonts);
            return (background, items, null, false, allowsCopy, access, false);
        }
        catch (InvalidDataException exception) { return (bytes, [], exception.Message, false, allowsCopy, null, false); }
    }

    /// <summary>Encrypted files cannot hold a layer and come back unchanged.</summary>
    public static (byte[] Bytes, TextAddition[] Additions) Read(byte[] bytes, Action<TextAddition, int> validate, Action<TextAddition[]> validateFonts)
    {
        if (PdfPermissions.IsEncrypted(bytes)) return (bytes, []);
        var (background, items, _) = Decode(bytes, validate, validateFonts);
        return (background, items);
    }

    /// <summary>
    /// A page that still carries a layer this version cannot take off (one written by a newer
    /// reader) is not editable.
    /// </summary>
    public static string?[] InspectRestrictions(PdfDocument document) =>
        document.Pages.Cast<PdfPage>().Select(page => Layers(page).Any(layer => !PdfEditableFormat.IsEditableLayer(layer.Version))
            ? "Questa pagina contiene oggetti creati con una versione più recente di MELBERA Reader: aggiorna il programma per modificarla." : null).ToArray();

    static (byte[] Bytes, TextAddition[] Additions, string?[] Access) Decode(byte[] bytes, Action<TextAddition, int> validate, Action<TextAddition[]> validateFonts)
    {
        using var pdf = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Modify);
        var catalog = pdf.Internals.Catalog.Elements;
        // The newest key present holds the additions.
        string? key = PdfEditableFormat.CatalogKeys.LastOrDefault(catalog.ContainsKey);
        var items = key == null ? [] : PdfEditableFormat.ReadObjects<TextAddition>(catalog.GetString(key));
        foreach (var item in items) validate(item, pdf.PageCount);
        validateFonts(items);
        bool changed = key != null;
        foreach (var catalogKey in PdfEditableFormat.CatalogKeys) catalog.Remove(catalogKey);
        foreach (var page in pdf.Pages.Cast<PdfPage>())
            foreach (var layer in Layers(page).Where(layer => PdfEditableFormat.IsEditableLayer(layer.Version)).Reverse())
            {
                // The resources the layer added go with it.
                var names = layer.Stream.Elements.GetDictionary(PdfEditableFormat.ResourceNamesKey);
                foreach (var category in names?.Elements.Keys ?? [])
                    if (page.Resources.Elements.GetDictionary(category) is { } resources && names!.Elements.GetArray(category) is { } list)
                        foreach (var name in list.Elements.OfType<PdfName>()) resources.Elements.Remove(name.Value);
                page.Contents.Elements.RemoveAt(layer.Index);
                changed = true;
            }
        var access = InspectRestrictions(pdf);
        if (!changed) return (bytes, items, access);
        using var output = new MemoryStream();
        pdf.Save(output, false);
        return (output.ToArray(), items, access);
    }

    static IEnumerable<(int Index, PdfDictionary Stream, string Version)> Layers(PdfPage page) =>
        Enumerable.Range(0, page.Contents.Elements.Count).Select(i => (Index: i, Stream: page.Contents.Elements.GetDictionary(i)))
            .Where(entry => entry.Stream?.Elements.ContainsKey(PdfEditableFormat.LayerKey) == true)
            .Select(entry => (entry.Index, entry.Stream!, entry.Stream!.Elements.GetString(PdfEditableFormat.LayerKey))).ToArray();

    /// <summary>A signature field that holds a value.</summary>
    static bool Signed(PdfDocument document) =>
        document.Internals.Catalog.Elements.GetDictionary("/AcroForm")?.Elements.GetArray("/Fields") is { } fields
        && Enumerable.Range(0, fields.Elements.Count).Select(fields.Elements.GetDictionary)
            .Any(field => field?.Elements.GetName("/FT") == "/Sig" && field.Elements.ContainsKey("/V"));
}
