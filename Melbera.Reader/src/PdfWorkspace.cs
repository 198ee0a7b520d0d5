/*
 * Keeps one open PDF as editable state: the bytes as loaded, a background copy without editable
 * layers, a list of text and stamp additions, a rotation per visible page, and a page map that
 * points each visible page at a source document. Source 0 is the loaded background, and source n
 * is extraSources[n-1], which holds inserted, imported, erased or OCR pages. Every edit calls
 * Remember before changing anything, which pushes a copy of additions, rotations and page map onto
 * the undo stack. Structural edits also bump StructureRevision and clear the word and restriction
 * caches, because those caches are keyed by visible page index. Rendering, text extraction and
 * link reading resolve a visible index through the page map to the right source renderer or bytes.
 * Saving rebuilds a PDF from the background in the current page order with rotations and additions
 * applied, then writes it through a temporary file after a SHA-256 check that the file on disk
 * still matches what was loaded.
 */
using System;
using System.Text;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Content;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;

namespace Melbera.Reader;

public sealed class PdfWorkspace : IDisposable
{
    /// <summary>
    /// Bytes exactly as read from disk, or as last written by SaveAsync. They are returned
    /// unchanged when nothing is dirty, and their hash is compared with the file on disk before an
    /// in-place overwrite.
    /// </summary>
    private byte[] original = [];
    /// <summary>
    /// Background bytes produced by PdfEditableLayers.Prepare. Pages of source 0 render and extract
    /// text from this copy, and BuildPageOutput opens it as the base of every output.
    /// </summary>
    private byte[] clean = [];
    private readonly List<TextAddition> additions = [];
    /// <summary>
    /// Additions as of the last load or save. IsDirty compares them element by element with the
    /// live list.
    /// </summary>
    private TextAddition[] saved = [];
    /// <summary>
    /// Extra rotation in degrees for each visible page, parallel to pageMap. It is added to the
    /// page's own /Rotate only when output is built.
    /// </summary>
    private int[] rotations = [];
    private int[] savedRotations = [];
    /// <summary>
    /// Each entry holds full copies of additions, rotations and page map. A new edit clears redo
    /// through Remember.
    /// </summary>
    private readonly Stack<EditState> undo = [], redo = [];
    /// <summary>
    /// Cached editing restriction per visible page index, with null meaning editable. It must be
    /// cleared whenever the page map changes, because an index may then point at a different source
    /// page.
    /// </summary>
    private readonly Dictionary<int, string> restrictions = [];
    /// <summary>
    /// Restriction arrays per source number, indexed by the page number inside that source, so each
    /// source is inspected only once.
    /// </summary>
    private readonly Dictionary<int, string[]> sourceRestrictions = [];
    /// <summary>
    /// PDFsharp documents opened in Import mode for reading link annotations, keyed by source
    /// number. LinkDocument keeps at most two of them open.
    /// </summary>
    private readonly Dictionary<int, PdfSharp.Pdf.PdfDocument> linkDocuments = [];
    /// <summary>
    /// Taken by GetLinksAsync around link reading and by ClearAnalysis. This stops cached link
    /// documents from being disposed while a background read is using one.
    /// </summary>
    private readonly object analysisGate = new();
    /// <summary>
    /// Extracted words per visible index in unrotated page geometry. RotateWords applies the
    /// current rotation each time the words are returned.
    /// </summary>
    private readonly Dictionary<int, IReadOnlyList<PdfWord>> words = [];
    /// <summary>
    /// Allows one text extraction at a time. The PdfPig documents for source 0 and for extra
    /// sources are opened once and shared by GetWordsAsync and ReadTableAsync.
    /// </summary>
    private readonly SemaphoreSlim textExtractionGate = new(1, 1);
    public string FilePath { get; private set; } = "";
    public bool AllowsContentCopy { get; private set; } = true;
    /// <summary>
    /// Used as a set, since the byte value is ignored. The set is keyed by source and page rather
    /// than by visible index, so a mark survives page moves and deletions.
    /// </summary>
    private readonly ConcurrentDictionary<PageReference, byte> scanPages = [];
    private readonly ConcurrentDictionary<PageReference, byte> ocrPages = [];
    /// <summary>
    /// Visible page order. Entry i names the source and the page inside that source shown at
    /// position i, and its length is the page count.
    /// </summary>
    private PageReference[] pageMap = [];
    /// <summary>
    /// Page map as of the last load or save, used by IsDirty.
    /// </summary>
    private PageReference[] savedPages = [];
    /// <summary>
    /// Source numbers stored in the page map and in undo snapshots are positions in this list plus
    /// one. While a document is open the list is only appended to, so those numbers stay valid
    /// across undo and redo.
    /// </summary>
    private readonly List<ExtraSource> extraSources = [];

    /// <summary>
    /// Returns the cached import document for a source, or opens one. When two are already cached,
    /// it disposes and removes whichever key the dictionary enumerates first before adding the new
    /// one. Callers hold analysisGate.
    /// </summary>
    private PdfSharp.Pdf.PdfDocument LinkDocument(int source, byte[] bytes)
    {
        if (linkDocuments.TryGetValue(source, out var document)) return document;
        if (linkDocuments.Count >= 2)
        {
            int first = linkDocuments.Keys.First();
            linkDocuments[first].Dispose();
            linkDocuments.Remove(first);
        }
        return linkDocuments[source] = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Import);
    }
    /// <summary>
    /// Drops the cached link documents and per-source restrictions. LoadAsync, SaveAsync (when
    /// finalizing) and Dispose call it when the sources they describe are replaced.
    /// </summary>
    private void ClearAnalysis()
    {
        lock (analysisGate)
        {
            foreach (var document in linkDocuments.Values) document.Dispose();
            linkDocuments.Clear();
            sourceRestrictions.Clear();
        }
    }
    /// <summary>
    /// Writes the current state to a new .pdf file. Without a profile it delegates to
    /// PdfArchive.WriteStandardCopyAsync. With a profile it first asks PdfArchive whether a visual
    /// conversion is permitted, then hands the archive writer a callback that renders one page at a
    /// time at standard finalization quality into a raw Bgr32 pixel buffer.
    /// </summary>
    public async Task ExportArchiveAsync(string destination, PdfArchiveProfile? profile, IProgress<(int Done,int Total)>? progress=null)
    {
        destination=Path.GetFullPath(destination);
        // The comparison ignores case, so a destination such as "C:\Docs\Report.PDF" counts as the
        // open file "C:\Docs\report.pdf" and is rejected.
        if(!Path.GetExtension(destination).Equals(".pdf",StringComparison.OrdinalIgnoreCase)|| destination.Equals(FilePath,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Scegli un nuovo file .pdf per la conversione.");
        // Held in a local so that every await below works on the same byte array, even if
        // LoadAsync or SaveAsync assigns a new one to the field in the meantime.
        var originalBytes=original;
        if(!AllowsContentCopy) throw new InvalidOperationException("Il PDF non consente la copia o l’estrazione dei contenuti.");
        // Unsaved edits are included by building output from the live state. A clean workspace
        // reuses the loaded bytes.
        byte[] snapshot=IsDirty?BuildOutput():originalBytes;
        if(profile is not PdfArchiveProfile archive){ await PdfArchive.WriteStandardCopyAsync(destination,originalBytes,snapshot); return; }
        await Task.Run(()=>PdfArchive.DemandVisualConversion(originalBytes,snapshot));
        using var raster=await PdfRasterDocument.OpenAsync(snapshot);
        var quality=FinalizationQuality.Standard;
        await PdfArchive.WriteVisualCopyAsync(destination,archive,raster.PageCount,raster.PageSize,async index=>
        {
            var rendered=new FormatConvertedBitmap(await raster.RenderAtDpiAsync(index,quality.Dpi,quality.MaxDimension,quality.MaxPixels),PixelFormats.Bgr32,null,0);
            // Bgr32 uses 4 bytes per pixel. For example, a 2480 × 3508 render gives a stride of
            // 9920 and a buffer of 34,799,360 bytes. The checked arithmetic throws
            // OverflowException instead of wrapping for huge renders.
            int stride=checked(rendered.PixelWidth*4); var pixels=new byte[checked(stride*rendered.PixelHeight)]; rendered.CopyPixels(pixels,stride,0);
            return(rendered.PixelWidth,rendered.PixelHeight,stride,pixels);
        },progress);
    }
    public string? ReadOnlyReason { get; private set; }
    /// <summary>
    /// Zero before a document is loaded and after Dispose, since it comes from the page map rather
    /// than from any renderer.
    /// </summary>
    public int PageCount => pageMap.Length;
    public IReadOnlyList<TextAddition> Additions => additions.AsReadOnly();
    /// <summary>
    /// True when additions, rotations or page order differ from the last load or save. Undoing back
    /// to the saved state therefore makes it false again.
    /// </summary>
    public bool IsDirty => !additions.SequenceEqual(saved)
        || !rotations.AsSpan().SequenceEqual(savedRotations)
        || !pageMap.AsSpan().SequenceEqual(savedPages);
    public bool CanUndo => undo.Count > 0;
    public bool CanRedo => redo.Count > 0;
    public bool CanCreateWorkingCopy { get; private set; }
    /// <summary>
    /// Loads a file and replaces all workspace state. PdfEditableLayers.Prepare runs on the thread
    /// pool and receives ValidateData and ValidateFonts as callbacks. It returns the background
    /// bytes, the stored additions, an optional read-only reason, the signature flag, copy
    /// permission, source-0 restrictions and whether a working copy may be created.
    /// </summary>
    public async Task LoadAsync(string path)
    {
        var bytes = await File.ReadAllBytesAsync(path);
        var (background, items, readOnlyReason, signed, allowsCopy, access, canCreateWorkingCopy) = await Task.Run(() => PdfEditableLayers.Prepare(bytes, ValidateData, ValidateFonts));
        // The renderer is opened before any field is touched. An unreadable background therefore
        // throws while the previous document is still fully in place.
        var newRaster = await PdfRasterDocument.OpenAsync(background);
        ClearExtraSources();
        ClearAnalysis();
        raster?.Dispose(); raster = newRaster;
        textDocument?.Dispose(); textDocument = null;
        // Each visible page starts as the same page of source 0, so [(0,0), (0,1), …].
        pageMap = Enumerable.Range(0, newRaster.PageCount).Select(i => new PageReference(0, i)).ToArray();
        savedPages = [.. pageMap];
        // Bumping the revision stops a word extraction still running for the old document from
        // storing its result in the cache.
        StructureRevision++;
        original = bytes; clean = background; ReadOnlyReason = readOnlyReason; AllowsContentCopy = allowsCopy; CanCreateWorkingCopy = canCreateWorkingCopy; FilePath = Path.GetFullPath(path);
        hasSignature = signed;
        // Restrictions already computed by Prepare are seeded for source 0, so EditingRestriction
        // does not reopen the background to inspect them.
        if (access != null) sourceRestrictions[0] = access;
        additions.Clear(); additions.AddRange(items);
        // All rotations start at zero, and the saved copies equal the live ones, so IsDirty is
        // false right after loading.
        saved = additions.ToArray(); rotations = new int[PageCount]; savedRotations = rotations.ToArray(); undo.Clear(); redo.Clear();
        restrictions.Clear(); words.Clear();
    }

    /// <summary>
    /// Used when importing pages, and by SaveAsync to read back bytes it is about to write. Both
    /// validators run on the decoded additions.
    /// </summary>
    private static (byte[] Bytes, TextAddition[] Additions) DecodeEditableDocument(byte[] bytes) =>
        PdfEditableLayers.Read(bytes, ValidateData, ValidateFonts);

    /// <summary>
    /// Image stamps are skipped. Any other addition whose font name is not among the installed WPF
    /// font families (compared ignoring case) aborts with an InvalidDataException. Only the first
    /// missing name is reported.
    /// </summary>
    private static void ValidateFonts(TextAddition[] items)
    {
        var installed = Fonts.SystemFontFamilies.Select(f => f.Source).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var missing = items.Where(i => i.Stamp?.IsImage != true).Select(i => i.Font).FirstOrDefault(f => !installed.Contains(f));
        if (missing != null)
            throw new InvalidDataException($"Il font «{missing}» non è installato. Installa il font per modificare le caselle senza alterarne l’aspetto.");
    }

    /// <summary>
    /// Field validation runs against the given page count. Stamp definitions are also checked by
    /// StampDefinitionRendering.
    /// </summary>
    private static void ValidateData(TextAddition item, int pageCount)
    {
        item.ValidateFields(pageCount);
        if (item.Stamp is { } definition)
            StampDefinitionRendering.Validate(definition);
    }

    /// <summary>
    /// Checks an addition and returns a copy moved fully inside its page. Page size comes in WPF
    /// units (96 per inch) and is converted to points (72 per inch), so 816 × 1056 becomes 612 ×
    /// 792. An item 100 points wide at X = 580 on that page is clamped to X = 512. Items larger
    /// than the page throw instead of being clamped.
    /// </summary>
    public TextAddition Fit(TextAddition item)
    {
        ValidateData(item, PageCount);
        string? restriction = EditingRestriction(item.Page);
        if (restriction != null)
            throw new InvalidOperationException(restriction);
        // Building a PDFsharp XFont makes the library resolve the font now, so an unusable font
        // fails here rather than when the file is saved. The instance itself is discarded.
        if (item.Stamp?.IsImage != true) _ = new XFont(item.Font, item.Size);
        // PageSize already swaps width and height for pages turned 90 or 270 degrees, so clamping
        // uses the visible orientation.
        var (w, h) = PageSize(item.Page); var itemSize = TextAdditionRendering.Measure(item);
        double pageWidth = w * 72 / 96d, pageHeight = h * 72 / 96d;
        if (itemSize.Width > pageWidth || itemSize.Height > pageHeight)
            throw new InvalidOperationException("L’elemento supera le dimensioni della pagina. Riduci la dimensione del testo o la larghezza del timbro.");
        return item with { X = Math.Clamp(item.X, 0, pageWidth - itemSize.Width), Y = Math.Clamp(item.Y, 0, pageHeight - itemSize.Height) };
    }

    /// <summary>
    /// Source 0 is the loaded background, and source n &gt; 0 is extraSources[n-1]. Page is
    /// zero-based inside that source.
    /// </summary>
    private readonly record struct PageReference(int Source, int Page);

    /// <summary>
    /// Owns the renderer and a lazily opened PdfPig document for one extra source, and disposes
    /// both. Erased marks sources made by EraseAreaAsync; their presence makes BuildPageOutput
    /// rebuild the output through RebuildErasedOutput.
    /// </summary>
    private sealed class ExtraSource(byte[] bytes, PdfRasterDocument renderer, bool erased = false) : IDisposable
    {
        public byte[] Bytes { get; } = bytes;
        public PdfRasterDocument Renderer { get; } = renderer;
        public bool Erased { get; } = erased;
        public UglyToad.PdfPig.PdfDocument? TextDocument;
        public void Dispose()
        { Renderer.Dispose(); TextDocument?.Dispose(); }
    }

    private sealed record EditState(TextAddition[] Additions, int[] Rotations, PageReference[] Pages);

    /// <summary>
    /// Copies all three collections. Later in-place writes such as rotations[page] = … or
    /// pageMap[index] = … therefore cannot alter a stored state.
    /// </summary>
    private EditState Snapshot() => new([.. additions], [.. rotations], [.. pageMap]);

    /// <summary>
    /// Replaces the live state with copies from a snapshot and clears the index-keyed caches. The
    /// revision is bumped only when the page order actually differs, so undoing a text edit does
    /// not discard the cached words.
    /// </summary>
    private void Restore(EditState state)
    {
        if (!pageMap.AsSpan().SequenceEqual(state.Pages)) StructureRevision++;
        additions.Clear(); additions.AddRange(state.Additions);
        rotations = [.. state.Rotations];
        pageMap = [.. state.Pages];
        words.Clear();
        restrictions.Clear();
    }

    /// <summary>
    /// Called just before a change is applied. Any new edit makes the redo history unreachable, so
    /// the redo stack is cleared.
    /// </summary>
    private void Remember()
    {
        undo.Push(Snapshot()); redo.Clear();
    }

    /// <summary>
    /// Stamps get their display text as Text, which lets SearchAsync find them. Fit runs before
    /// Remember, so a rejected item leaves no undo entry. An Id already in the list is refused.
    /// </summary>
    public TextAddition Add(TextAddition item)
    {
        if (item.Stamp is { } definition)
            item = item with { Text = definition.DisplayText };
        var tested = Fit(item);
        if (additions.Any(a => a.Id == tested.Id)) throw new InvalidOperationException("Casella già presente.");
        Remember();
        additions.Add(tested);
        return tested;
    }

    /// <summary>
    /// The record returned by Fit is compared with the stored one. An update that changes nothing
    /// pushes no undo entry and returns the unchanged item.
    /// </summary>
    public TextAddition Update(TextAddition item)
    {
        int index = additions.FindIndex(a => a.Id == item.Id);
        if (index < 0) throw new InvalidOperationException("Casella non trovata.");
        if (item.Stamp is { } definition)
            item = item with { Text = definition.DisplayText };
        var tested = Fit(item);
        if (tested != additions[index])
        {
            Remember();
            additions[index] = tested;
        }
        return tested;
    }

    /// <summary>
    /// An unknown Id is ignored silently. A restricted page throws before any undo entry is made.
    /// </summary>
    public void Delete(Guid id)
    {
        int index = additions.FindIndex(a => a.Id == id);
        if (index < 0) return;
        string? restriction = EditingRestriction(additions[index].Page);
        if (restriction != null) throw new InvalidOperationException(restriction);
        Remember();
        additions.RemoveAt(index);
    }

    /// <summary>
    /// The current state goes to the redo stack before the popped state replaces it. Redo mirrors
    /// this in the other direction.
    /// </summary>
    public void Undo()
    {
        if (!CanUndo) return;
        redo.Push(Snapshot()); Restore(undo.Pop());
    }

    public void Redo()
    {
        if (!CanRedo) return;
        undo.Push(Snapshot()); Restore(redo.Pop());
    }

    /// <summary>
    /// Picks the renderer for the source behind a visible index. The raster field is non-null only
    /// after LoadAsync has run.
    /// </summary>
    private PdfRasterDocument SourceRaster(int index) => pageMap[index].Source == 0 ? raster! : extraSources[pageMap[index].Source - 1].Renderer;

    private byte[] SourceBytes(int index) => pageMap[index].Source == 0 ? clean : extraSources[pageMap[index].Source - 1].Bytes;

    // Cached per source document, not only for the main PDF.
    private UglyToad.PdfPig.PdfDocument SourceText(int index)
    {
        // The PdfPig document for source 0 opens from the background on first use. LoadAsync and
        // SaveAsync set it to null, so it reopens on the next request.
        if (pageMap[index].Source == 0) return textDocument ??= UglyToad.PdfPig.PdfDocument.Open(clean);
        var source = extraSources[pageMap[index].Source - 1];
        return source.TextDocument ??= UglyToad.PdfPig.PdfDocument.Open(source.Bytes);
    }

    public int PageRotationAt(int index) => rotations[index];

    /// <summary>
    /// Returns the visible size in WPF units. For a page turned 90 or 270 degrees, an 816 × 1056
    /// page reports 1056 × 816.
    /// </summary>
    public (double Width, double Height) PageSize(int index)
    {
        var size = SourceRaster(index).PageSize(pageMap[index].Page);
        return rotations[index] is 90 or 270 ? (size.Height, size.Width) : size;
    }

    /// <summary>
    /// Disposes the renderers and text documents of all extra sources. The scan and OCR marks are
    /// cleared with them, since their keys name those sources.
    /// </summary>
    private void ClearExtraSources()
    {
        foreach (var source in extraSources) source.Dispose();
        extraSources.Clear();
        scanPages.Clear();
        ocrPages.Clear();
    }

    private void CheckPageEditing()
    {
        if (!CanEditPages)
            throw new InvalidOperationException("Questo documento è in sola lettura: non è possibile aggiungere, eliminare o riordinare pagine.");
    }

    /// <summary>
    /// Builds a one-page PDF with the size of a template page and registers it as one extra source.
    /// The same reference is then repeated count times, so all blank pages inserted in one call
    /// share that single source page.
    /// </summary>
    public async Task InsertBlankPagesAsync(int position, int count, int? templatePage = null)
    {
        CheckPageEditing();
        // Both an out-of-range position and an out-of-range count raise the same exception and
        // message.
        if (position < 0 || position > PageCount || count is < 1 or > 100)
            throw new ArgumentOutOfRangeException(nameof(count), "Inserisci da 1 a 100 pagine alla volta.");
        // By default the template is the page before the insertion point, or page 0 when inserting
        // at the start. CheckPageEditing has already required at least one page, so the clamp
        // range 0..PageCount-1 is valid.
        var template = PageSize(Math.Clamp(templatePage ?? Math.Max(0, position - 1), 0, PageCount - 1));
        using var source = new PdfSharp.Pdf.PdfDocument();
        var page = source.AddPage();
        page.Width = XUnit.FromPoint(template.Width * 72 / 96d);
        page.Height = XUnit.FromPoint(template.Height * 72 / 96d);
        using var output = new MemoryStream();
        source.Save(output, false);
        var bytes = output.ToArray();
        var renderer = await PdfRasterDocument.OpenAsync(bytes);
        extraSources.Add(new ExtraSource(bytes, renderer));
        // After the Add, extraSources.Count equals the new source's 1-based number.
        InsertPrepared(position, Enumerable.Repeat(new PageReference(extraSources.Count, 0), count).ToArray(), []);
    }

    /// <summary>
    /// Adds pages from another PDF, including the editable additions stored on those pages. Copy
    /// permission is checked on the raw file before decoding, and an encrypted background is
    /// refused.
    /// </summary>
    public async Task ImportPagesAsync(string path, string range, int position)
    {
        CheckPageEditing();
        if (position < 0 || position > PageCount) throw new ArgumentOutOfRangeException(nameof(position));
        var bytes = await File.ReadAllBytesAsync(path);
        if (!PdfPermissions.AllowsContentCopy(bytes)) throw new InvalidOperationException("Il PDF non consente la copia o l’estrazione dei contenuti.");
        var imported = DecodeEditableDocument(bytes);
        var background = imported.Bytes;
        var items = imported.Additions;
        var renderer = await PdfRasterDocument.OpenAsync(background);
        IReadOnlyList<int> selected;
        // Until the source is added to extraSources the renderer has no owner. An invalid range or
        // an encrypted file therefore disposes it here before the exception propagates.
        try
        {
            selected = PageRanges.Parse(range, renderer.PageCount);
            using var input = PdfReader.Open(new MemoryStream(background), PdfDocumentOpenMode.Import);
            if (input.SecuritySettings.IsEncrypted)
                throw new InvalidOperationException("Importa una copia del PDF senza protezione.");
        }
        catch
        {
            renderer.Dispose();
            throw;
        }

        // Taken before the Add below, so it equals the number the new source receives.
        int sourceIndex = extraSources.Count + 1;
        var mapping = selected.Select((p, i) => (p, i)).ToDictionary(v => v.p, v => v.i);
        // Maps each selected source page to its place in the inserted block. If pages 2 and 5 are
        // selected, they map to 0 and 1; additions on other pages are dropped. Each kept addition
        // gets a fresh Guid, so it cannot collide with additions already in the workspace.
        items = items.Where(a => mapping.ContainsKey(a.Page)).Select(a => a with { Id = Guid.NewGuid(), Page = mapping[a.Page] }).ToArray();
        extraSources.Add(new ExtraSource(background, renderer));
        InsertPrepared(position, selected.Select(i => new PageReference(sourceIndex, i)).ToArray(), items);
    }

    /// <summary>
    /// Splices pages into the page map and shifts existing additions to follow. Inserting 3 pages
    /// at position 2 moves an addition on page 2 to page 5, and places an imported item with block
    /// page 1 on page 3. The new pages start with rotation 0.
    /// </summary>
    private void InsertPrepared(int position, PageReference[] inserted, TextAddition[] items)
    {
        Remember();
        for (int i = 0; i < additions.Count; i++)
            if (additions[i].Page >= position) additions[i] = additions[i] with { Page = additions[i].Page + inserted.Length };
        additions.AddRange(items.Select(a => a with { Page = a.Page + position }));
        pageMap = [.. pageMap[..position], .. inserted, .. pageMap[position..]];
        rotations = [.. rotations[..position], .. new int[inserted.Length], .. rotations[position..]];
        words.Clear(); restrictions.Clear(); StructureRevision++;
    }

    /// <summary>
    /// Removes the listed pages and renumbers the additions that remain. Additions on removed pages
    /// are discarded, and undo restores them.
    /// </summary>
    public void DeletePages(IEnumerable<int> pages)
    {
        CheckPageEditing();
        var removed = pages.Distinct().ToHashSet();
        if (removed.Count == 0) return;
        if (removed.Any(i => i < 0 || i >= PageCount)) throw new ArgumentOutOfRangeException(nameof(pages));
        // Deleting every page is refused, because an empty page map would leave nothing to render
        // or save.
        if (removed.Count == PageCount) throw new InvalidOperationException("Il documento deve conservare almeno una pagina.");
        int[] kept = Enumerable.Range(0, PageCount).Where(i => !removed.Contains(i)).ToArray();
        // With 5 pages and {1, 3} removed, kept is [0, 2, 4] and the mapping is 0→0, 2→1, 4→2.
        var mapping = kept.Select((old, index) => (old, index)).ToDictionary(p => p.old, p => p.index);
        Remember();
        var remaining = additions.Where(a => mapping.ContainsKey(a.Page)).Select(a => a with { Page = mapping[a.Page] }).ToArray();
        additions.Clear(); additions.AddRange(remaining);
        pageMap = kept.Select(i => pageMap[i]).ToArray();
        rotations = kept.Select(i => rotations[i]).ToArray();
        words.Clear(); restrictions.Clear(); StructureRevision++;
    }

    /// <summary>
    /// insertionSlot is a gap between pages, from 0 (before the first page) to PageCount (after the
    /// last). Moving forward subtracts one because removing the page shifts the later gaps. With 5
    /// pages, page 1 to slot 4 gives target 3 and the order [0, 2, 3, 1, 4]. Slot 1 or 2 leaves
    /// page 1 in place and returns without an undo entry.
    /// </summary>
    public int MovePage(int source, int insertionSlot)
    {
        CheckPageEditing();
        if (source < 0 || source >= PageCount || insertionSlot < 0 || insertionSlot > PageCount)
            throw new ArgumentOutOfRangeException(nameof(source));
        int target = insertionSlot > source ? insertionSlot - 1 : insertionSlot;
        if (target == source) return source;
        var indices = Enumerable.Range(0, PageCount).ToList();
        indices.RemoveAt(source);
        indices.Insert(target, source);
        // Maps each old index to its new position, and every addition's page is rewritten through
        // it.
        var mapping = indices.Select((old, index) => (old, index)).ToDictionary(p => p.old, p => p.index);
        Remember();
        for (int i = 0; i < additions.Count; i++) additions[i] = additions[i] with { Page = mapping[additions[i].Page] };
        pageMap = indices.Select(i => pageMap[i]).ToArray();
        rotations = indices.Select(i => rotations[i]).ToArray();
        words.Clear(); restrictions.Clear(); StructureRevision++;
        return target;
    }

    /// <summary>
    /// Owns the import documents opened while output is built or OCR runs, and disposes them
    /// together.
    /// </summary>
    private sealed class ImportedDocuments : IDisposable
    {
        public readonly Dictionary<int, PdfSharp.Pdf.PdfDocument> Documents = [];
        public void Dispose() { foreach (var d in Documents.Values) d.Dispose(); }
    }

    // Brings the opened background document into the current page order,
    // importing pages that come from inserted, imported, erased or OCR sources.
    private ImportedDocuments MaterializePages(PdfSharp.Pdf.PdfDocument pdf)
    {
        var imported = new ImportedDocuments();
        try
        {
            // The page objects are captured before any removal, so source-0 pages can still be
            // found by reference after the list has shifted.
            var originalPages = Enumerable.Range(0, pdf.PageCount).Select(i => pdf.Pages[i]).ToArray();
            var kept = pageMap.Where(p => p.Source == 0).Select(p => p.Page).ToHashSet();
            // Walks backwards so that removing a page does not change the indices still to be
            // visited. This drops background pages no longer referenced by the page map.
            for (int i = originalPages.Length - 1; i >= 0; i--)
                if (!kept.Contains(i)) pdf.Pages.RemoveAt(i);
            for (int index = 0; index < pageMap.Length; index++)
            {
                var reference = pageMap[index];
                if (reference.Source == 0)
                {
                    // Positions before index already hold their final pages, so the search for the
                    // matching object starts at index.
                    int found = index;
                    while (found < pdf.PageCount && !ReferenceEquals(pdf.Pages[found], originalPages[reference.Page])) found++;
                    if (found == pdf.PageCount) throw new InvalidDataException("Ordine delle pagine non valido.");
                    if (found != index) pdf.Pages.MovePage(found, index);
                }
                else
                {
                    // Each extra source is opened once per build in Import mode, and pages are
                    // copied from it into the output.
                    if (!imported.Documents.TryGetValue(reference.Source, out var document))
                        imported.Documents[reference.Source] = document = PdfReader.Open(new MemoryStream(extraSources[reference.Source - 1].Bytes), PdfDocumentOpenMode.Import);
                    pdf.Pages.Insert(index, document.Pages[reference.Page]);
                    // Sets the OCR marker on the output page when the source page carries it.
                    if (document.Pages[reference.Page].Elements.GetString("/MelberaReaderOcr") == "v1")
                        pdf.Pages[index].Elements.SetString("/MelberaReaderOcr", "v1");
                }
            }
            // Returned to the caller, which disposes the opened sources only after the output has
            // been saved.
            return imported;
        }
        catch
        {
            imported.Dispose();
            throw;
        }
    }

    private PdfRasterDocument? raster;
    private UglyToad.PdfPig.PdfDocument? textDocument;
    private bool hasSignature;
    /// <summary>
    /// Read-only reason assigned after a finalized save. It also makes EditingRestriction refuse
    /// edits on every page.
    /// </summary>
    private const string FinalizedReason = "Documento finalizzato · Usa Crea copia di lavoro per aggiungere testi, timbri e firme. Stampa disponibile.";

    /// <summary>
    /// Increased on every change to page order or sources. Asynchronous work compares it before and
    /// after to detect concurrent changes.
    /// </summary>
    public int StructureRevision { get; private set; }

    /// <summary>
    /// The restriction of page 0 acts as the gate for adding, deleting and reordering pages. A
    /// signature or a read-only reason blocks page edits as well.
    /// </summary>
    public bool CanEditPages => PageCount > 0 && ReadOnlyReason == null && !hasSignature && EditingRestriction(0) == null;

    /// <summary>
    /// Renders the source page unrotated and applies the page's rotation as a WPF transform. The
    /// transformed bitmap is frozen so that other threads can use it.
    /// </summary>
    public async Task<BitmapSource> RenderAsync(int index, double scale, CancellationToken cancellationToken = default)
    {
        int angle = rotations[index];
        var rendered = await SourceRaster(index).RenderAsync(pageMap[index].Page, scale, cancellationToken);
        if (angle == 0) return rendered;
        var transformed = new TransformedBitmap(rendered, new RotateTransform(angle)); transformed.Freeze(); return transformed;
    }

    /// <summary>
    /// Rotates pages and the additions on them by a multiple of 90 degrees, so 45 is rejected.
    /// Every page is validated before anything changes, so one restricted page leaves all pages
    /// untouched. A net angle of zero after normalizing, or an empty selection, makes no undo
    /// entry.
    /// </summary>
    public void RotatePages(IEnumerable<int> pages, int angle)
    {
        if (angle % 90 != 0) throw new ArgumentOutOfRangeException(nameof(angle));
        angle = PageRotation.Normalize(angle);
        int[] selected = pages.Distinct().ToArray();
        foreach (int page in selected)
        {
            if (page < 0 || page >= PageCount) throw new ArgumentOutOfRangeException(nameof(pages));
            string? restriction = EditingRestriction(page);
            if (restriction != null) throw new InvalidOperationException(restriction);
        }
        if (angle == 0 || selected.Length == 0) return;
        Remember();
        foreach (int page in selected)
        {
            // Measured before rotations[page] is updated, so each addition is moved out of the
            // pre-rotation visible frame, in points.
            var (width, height) = PageSize(page);
            var size = new Size(width * 72 / 96d, height * 72 / 96d);
            for (int i = 0; i < additions.Count; i++)
            {
                var item = additions[i];
                if (item.Page != page) continue;
                var bounds = PageRotation.Bounds(new Rect(new(item.X, item.Y), TextAdditionRendering.Measure(item)), size, angle);
                // Each addition's box is mapped into the rotated frame, and its own rotation turns
                // by the same angle, keeping it fixed relative to the page content.
                additions[i] = item with { X = bounds.X, Y = bounds.Y, Rotation = ObjectRotation.Normalize(item.Rotation + angle) };
            }
            rotations[page] = PageRotation.Normalize(rotations[page] + angle);
        }
    }

    /// <summary>
    /// Returns why a visible page cannot be edited, or null when it can. A document-wide read-only
    /// reason wins without caching. Otherwise the result is cached per index, including null
    /// results. Any failure while inspecting the source becomes a read-only reason that is cached
    /// as well.
    /// </summary>
    public string? EditingRestriction(int index)
    {
        if (ReadOnlyReason != null) return ReadOnlyReason;
        if (restrictions.TryGetValue(index, out string? cached)) return cached;
        string? reason;
        try
        {
            if (hasSignature) reason = "Il documento contiene una firma digitale: modifica disabilitata per preservarla.";
            else
            {
                var reference = pageMap[index];
                if (!sourceRestrictions.TryGetValue(reference.Source, out var pageRestrictions))
                {
                    // The source is opened in Modify mode only to read its restrictions. The
                    // result is stored per source, so the other pages of the same file reuse it.
                    using var source = PdfReader.Open(new MemoryStream(SourceBytes(index)), PdfDocumentOpenMode.Modify);
                    sourceRestrictions[reference.Source] = pageRestrictions = PdfEditableLayers.InspectRestrictions(source);
                }
                // Indexed by the page number inside the source, not by the visible index.
                reason = pageRestrictions[reference.Page];
            }
        }
        catch (Exception ex) { reason = "PDF in sola lettura: " + ex.Message; }
        restrictions[index] = reason;
        return reason;
    }

    public byte[] BuildOutput() => BuildPageOutput(false);

    /// <summary>
    /// Builds the PDF for the current state. includedAdditions limits which additions are written,
    /// while the full list is still passed to PdfObjectWriter. Flattening requires every page to be
    /// editable and at least one page to exist.
    /// </summary>
    private byte[] BuildPageOutput(bool flattenObjects, IReadOnlyCollection<TextAddition>? includedAdditions = null)
    {
        var targeted = includedAdditions ?? additions;
        // A clean, unflattened workspace returns a copy of the loaded bytes, so the caller cannot
        // modify the stored array.
        if (!IsDirty && !flattenObjects) return original.ToArray();
        if (flattenObjects)
        {
            if (PageCount == 0) throw new InvalidOperationException("Apri un documento prima di finalizzarlo.");
            for (int i = 0; i < PageCount; i++)
            {
                string? restriction = EditingRestriction(i);
                if (restriction != null) throw new InvalidOperationException(restriction);
            }
        }
        // Starts from the background without editable layers. The current additions are then
        // written back by PdfObjectWriter, so the editable content in the output is exactly the
        // live list.
        using var pdf = PdfReader.Open(new MemoryStream(clean), PdfDocumentOpenMode.Modify);
        using var imported = MaterializePages(pdf);
        for (int i = 0; i < PageCount; i++)
            if (rotations[i] != 0) pdf.Pages[i].Rotate = PageRotation.Normalize(pdf.Pages[i].Rotate + rotations[i]);
        // Position, restriction, size and stamp layout come in as callbacks. The offset callback
        // gives the shift that ObjectRotation computes for the item's unrotated size and rotation.
        PdfObjectWriter.Append(pdf, targeted, additions, flattenObjects, PageSize, EditingRestriction,
            item => { var rawSize = TextAdditionRendering.RawMeasure(item); var point = ObjectRotation.Offset(rawSize, item.Rotation); return new XPoint(point.X, point.Y); },
            StampArtwork.Layout);
        using var stream=new MemoryStream();
        pdf.Save(stream,false);
        var result=stream.ToArray();
        // When any visible page comes from an erased source, the saved bytes are copied into a
        // fresh document by RebuildErasedOutput.
        return pageMap.Any(p=>p.Source>0 && extraSources[p.Source-1].Erased)?RebuildErasedOutput(result,pdf):result;
    }

    /// <summary>
    /// Writes the current state, or a flattened image-only version when finalize is set. When
    /// overwriting the open file, the file on disk must still hash to the bytes loaded or last
    /// saved. The check runs before building and again just before replacing.
    /// </summary>
    public async Task SaveAsync(string destination, bool finalize = false, Action<int, int>? progress = null, FinalizationQuality? finalizationQuality = null)
    {
        destination = Path.GetFullPath(destination);
        if (string.Equals(destination, FilePath, StringComparison.OrdinalIgnoreCase))
        {
            byte[] before = SHA256.HashData(await File.ReadAllBytesAsync(destination));
            if (!CryptographicOperations.FixedTimeEquals(before, SHA256.HashData(original)))
                throw new IOException("Il file originale è cambiato dopo l’apertura. Usa «Salva una copia» per conservare le modifiche esterne.");
        }
        byte[] bytes = finalize ? await BuildFinalizedOutputAsync(progress, finalizationQuality) : BuildOutput();
        // Decoding the new bytes runs the same validation as loading. Output that would not load
        // again throws here, before anything touches the disk. The decoded result is discarded.
        if (IsDirty || finalize) DecodeEditableDocument(bytes);
        // Opened before writing, so a finalized output that cannot be rendered fails without
        // replacing the destination.
        PdfRasterDocument? finalizedRaster = finalize ? await PdfRasterDocument.OpenAsync(bytes) : null;
        // The temporary file sits in the destination's directory, which keeps File.Replace and
        // File.Move on one volume.
        string temp = Path.Combine(Path.GetDirectoryName(destination)!, ".melbera-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await File.WriteAllBytesAsync(temp, bytes);
            bool changedInPlace = string.Equals(destination, FilePath, StringComparison.OrdinalIgnoreCase)
                && !CryptographicOperations.FixedTimeEquals(SHA256.HashData(await File.ReadAllBytesAsync(destination)), SHA256.HashData(original));
            if (changedInPlace)
                throw new IOException("Il file originale è cambiato durante il salvataggio. Usa «Salva una copia» per conservare le modifiche esterne.");
            // File.Replace with a null backup swaps the temporary file into an existing
            // destination. A new destination is moved into place instead.
            if (File.Exists(destination)) File.Replace(temp, destination, null); else File.Move(temp, destination);
        }
        catch
        {
            // The finalized renderer is disposed only on failure. On success it becomes the
            // workspace renderer below.
            finalizedRaster?.Dispose();
            throw;
        }
        finally
        {
            // After a successful replace or move the temporary file no longer exists. This cleanup
            // therefore only removes it when writing failed.
            if (File.Exists(temp)) File.Delete(temp);
        }
        // After finalizing, the workspace reloads itself as the flattened, read-only file. There
        // are no additions or extra sources, the page map is the identity, and content copy is
        // disabled.
        if (finalize)
        {
            ClearExtraSources();
            ClearAnalysis();
            raster?.Dispose();
            raster = finalizedRaster!;
            textDocument?.Dispose();
            textDocument = null;
            clean = bytes;
            pageMap = Enumerable.Range(0, raster.PageCount).Select(i => new PageReference(0, i)).ToArray();
            StructureRevision++;
            additions.Clear();
            rotations = new int[PageCount];
            undo.Clear();
            redo.Clear();
            restrictions.Clear();
            words.Clear();
            AllowsContentCopy = false;
            ReadOnlyReason = FinalizedReason;
            CanCreateWorkingCopy = true;
        }
        // In both modes the written bytes become the new baseline for hash checks and dirtiness,
        // so IsDirty is false afterwards.
        original = bytes;
        FilePath = destination;
        saved = additions.ToArray();
        savedRotations = rotations.ToArray();
        savedPages = [.. pageMap];
    }

    /// <summary>
    /// Produces an image-only PDF. The flattened output is rendered page by page at the chosen DPI
    /// and pixel limits, each render is encoded as PNG, and the image is drawn over a new page of
    /// the same size in points. PdfFinalization.Protect is applied to the result. The progress
    /// callback receives pages done and total.
    /// </summary>
    public async Task<byte[]> BuildFinalizedOutputAsync(Action<int, int>? progress = null, FinalizationQuality? quality = null)
    {
        quality ??= FinalizationQuality.Standard;
        using var source = await PdfRasterDocument.OpenAsync(BuildPageOutput(true));
        using var pdf = new PdfSharp.Pdf.PdfDocument();
        pdf.Info.Creator = "MELBERA READER";
        for (int index = 0; index < source.PageCount; index++)
        {
            var size = source.PageSize(index);
            var rendered = await source.RenderAtDpiAsync(index, quality.Dpi, quality.MaxDimension, quality.MaxPixels);
            var converted = new FormatConvertedBitmap(rendered, PixelFormats.Rgb24, null, 0);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(converted));
            using var memory = new MemoryStream();
            encoder.Save(memory);
            memory.Position = 0;
            using var image = XImage.FromStream(memory);
            // Interpolation is turned off, so viewers show the rendered pixels without smoothing.
            image.Interpolate = false;
            var page = pdf.AddPage();
            page.Width = XUnit.FromPoint(size.Width * 72 / 96d);
            page.Height = XUnit.FromPoint(size.Height * 72 / 96d);
            using (var graphics = XGraphics.FromPdfPage(page)) graphics.DrawImage(image, 0, 0, page.Width.Point, page.Height.Point);
            progress?.Invoke(index + 1, source.PageCount);
        }
        PdfFinalization.Protect(pdf);
        using var output = new MemoryStream();
        pdf.Save(output, false);
        return output.ToArray();
    }

    /// <summary>
    /// Reads the link annotations of one visible page on the thread pool. When copying is allowed,
    /// it also relabels generic internal links with overlapping text and adds links for words that
    /// LinkSafety recognizes as targets. Text failures of the listed kinds are swallowed.
    /// </summary>
    public async Task<IReadOnlyList<PdfLink>> GetLinksAsync(int index)
    {
        if (index < 0 || index >= PageCount) throw new ArgumentOutOfRangeException(nameof(index));
        var reference = pageMap[index];
        byte[] bytes = SourceBytes(index);
        var basis = SourceRaster(index).PageSize(reference.Page);
        int angle = rotations[index];
        // The page map is copied, so the background task maps destinations with the page order as
        // it was when the call started.
        var mapping = pageMap.ToArray();
        // A destination page inside the same source maps to the first visible index that shows it,
        // or to null when that page is no longer visible.
        var links = await Task.Run(() => { lock(analysisGate) return PdfAnnotationLinks.Read(LinkDocument(reference.Source, bytes), reference.Page, basis, angle, destination => { int found = Array.FindIndex(mapping, p => p.Source == reference.Source && p.Page == destination); return found >= 0 ? found : null; }).Select(link => new PdfLink(new Rect(link.Bounds.Left, link.Bounds.Top, link.Bounds.Width, link.Bounds.Height), link.Target, link.Label, link.DestinationPage)).ToList(); });
        if (AllowsContentCopy)
        {
            try
            {
                var pageWords = await GetWordsAsync(index);
                // Links carrying the generic in-document label take the overlapping words as their
                // label, cut to 400 characters.
                for (int i = 0; i < links.Count; i++) if (links[i].Label == "Collegamento nel PDF")
                    { var nearby = string.Join(" ", pageWords.Where(w => links[i].Bounds.IntersectsWith(w.Bounds)).Select(w => w.Text)); if (nearby.Length > 0) links[i] = links[i] with { Label = nearby[..Math.Min(400, nearby.Length)] }; }
                foreach (var word in pageWords)
                {
                    string? target = LinkSafety.FindTextTarget(word.Text);
                    // Words lying over an existing annotation are skipped, and detection stops
                    // once the list holds 2000 links.
                    if (target == null || links.Any(l => l.Bounds.IntersectsWith(word.Bounds))) continue;
                    links.Add(new PdfLink(word.Bounds, target, word.Text));
                    if (links.Count >= 2000) break;
                }
            }
            // Text extraction is best-effort; annotation links are still returned.
            catch (Exception ex) when (ex is InvalidDataException or PdfReaderException or System.Text.RegularExpressions.RegexMatchTimeoutException or NotSupportedException) { }
        }
        return links;
    }

    /// <summary>
    /// True only for pages whose words GetWordsAsync has already extracted, since that is where the
    /// scan mark is set.
    /// </summary>
    public bool IsScanPage(int index) => index >= 0 && index < PageCount && AllowsContentCopy && scanPages.ContainsKey(pageMap[index]);

    // Only unrotated geometry is stored; text extraction ignores rotation.
    // Rotating the transient copy keeps selection aligned with the visible page.
    private IReadOnlyList<PdfWord> RotateWords(int index, IReadOnlyList<PdfWord> source)
    {
        // Stored words are unrotated, so an unrotated page returns the cached list itself.
        if (rotations[index] == 0) return source;
        var basis = SourceRaster(index).PageSize(pageMap[index].Page);
        // The basis is the unrotated source size, the frame in which the words were stored.
        return source.Select(w => w with { Bounds = PageRotation.Bounds(w.Bounds, new System.Windows.Size(basis.Width, basis.Height), rotations[index]) }).ToArray();
    }

    /// <summary>
    /// Returns the words of a visible page in WPF units and visible orientation. A cache hit needs
    /// no lock. A miss waits for the gate and checks the cache again, because another call may have
    /// filled it while this one waited.
    /// </summary>
    public async Task<IReadOnlyList<PdfWord>> GetWordsAsync(int index)
    {
        if (!AllowsContentCopy) return Array.Empty<PdfWord>();
        if (words.TryGetValue(index, out var result))
            return RotateWords(index, result);
        await textExtractionGate.WaitAsync();
        try
        {
            if (words.TryGetValue(index, out var ready)) return RotateWords(index, ready);
            // The page and revision are taken now: pages may be moved or deleted while the words
            // are extracted, and words of an older structure are not cached.
            var reference = pageMap[index]; int revision = StructureRevision;
            // The unrotated source size in WPF units, used to scale the PDF coordinates below.
            var size = SourceRaster(index).PageSize(reference.Page);
            // PdfPig words use PDF coordinates, in points. Viewport/search
            // rectangles use WPF pixels, so scale while extracting.
            var extracted = await Task.Run(() =>
            {
                var document = SourceText(index);
                // PdfPig numbers pages from 1, while references are zero-based.
                var page = document.GetPage(reference.Page + 1);
                if (PdfText.HasOcr(page)) ocrPages.TryAdd(reference, 0);
                // A page with no letters and at least one image is marked as a scan.
                if (page.Letters.Count == 0 && page.NumberOfImages > 0)
                    scanPages.TryAdd(reference, 0);
                // For a 612-point page rendered 816 units wide, scaleX is about 1.333.
                double scaleX = size.Width / page.Width, scaleY = size.Height / page.Height;
                return PdfText.Words(page).Where(w => !string.IsNullOrWhiteSpace(w.Text)).Select(w =>
                {
                    var box = w.BoundingBox;
                    var points = new[] { box.BottomLeft, box.BottomRight, box.TopLeft, box.TopRight };
                    // Taking the minimum and maximum of all four corners gives an upright box even
                    // for rotated text. The Y axis is flipped because PDF coordinates grow upward
                    // from the bottom.
                    double left = points.Min(p => p.X), right = points.Max(p => p.X), top = points.Max(p => p.Y), bottom = points.Min(p => p.Y);
                    // Width and height are kept at least one unit, so zero-size glyph boxes still
                    // produce a hit area.
                    return new PdfWord(w.Text, new Rect(left * scaleX, (page.Height - top) * scaleY, Math.Max(1, (right - left) * scaleX), Math.Max(1, (top - bottom) * scaleY)));
                }).ToArray();
            });
            // Words extracted under an older structure are returned to this caller but not cached,
            // because the index may now show a different page.
            if (revision == StructureRevision) words[index] = extracted;
            return RotateWords(index, extracted);
        }
        finally { textExtractionGate.Release(); }
    }

    /// <summary>
    /// Searches page text and additions, ignoring case under the current culture. Each page's words
    /// are joined with single spaces, and a match is mapped back to the range of words it covers.
    /// Additions whose text contains the query produce one hit each, flagged as addition hits.
    /// </summary>
    public async Task<IReadOnlyList<SearchHit>> SearchAsync(string query, Action<int>? progress = null)
    {
        var hits = new List<SearchHit>();
        if (string.IsNullOrWhiteSpace(query)) return hits;
        for (int page = 0; page < PageCount; page++)
        {
            var pageWords = await GetWordsAsync(page);
            string text = string.Join(" ", pageWords.Select(w => w.Text));
            var starts = new List<int>(); int offset = 0;
            // For the words "Hello" and "World", text is "Hello World" and starts is [0, 6].
            foreach (var w in pageWords) { starts.Add(offset); offset += w.Text.Length + 1; }
            for (int at = 0; at < text.Length;)
            {
                at = text.IndexOf(query, at, StringComparison.CurrentCultureIgnoreCase);
                if (at < 0) break;
                // A match of "lo Wo" at offset 3 has first = 0 (last start ≤ 3) and last = 1 (last
                // start < 8), so the hit covers 2 words.
                int first = starts.FindLastIndex(x => x <= at), last = starts.FindLastIndex(x => x < at + query.Length);
                // The snippet starts up to 25 characters before the match and is at most query
                // length plus 70 characters long, cut at the end of the text.
                hits.Add(new(page, first, last - first + 1, text.Substring(Math.Max(0, at - 25), Math.Min(text.Length - Math.Max(0, at - 25), query.Length + 70)), false));
                // Searching resumes after the match, so overlapping matches are not reported.
                at += query.Length;
            }
            foreach (var item in additions.Where(a => a.Page == page && a.Text.Contains(query, StringComparison.CurrentCultureIgnoreCase)))
                hits.Add(new(page, 0, 0, item.Text, true, item.Id));
            progress?.Invoke(page + 1);
        }
        return hits;
    }

    public void Dispose()
    {
        ClearExtraSources();
        ClearAnalysis();
        raster?.Dispose(); raster = null;
        textDocument?.Dispose(); textDocument = null;
        pageMap = [];
    }

    /// <summary>
    /// Whites out a rectangle of a page given in points. The page is rendered with the additions
    /// under the rectangle flattened in, the area is filled with white, and the image is stored as
    /// a new one-page erased source that replaces the page. The flattened additions are removed,
    /// and undo restores the previous page and additions.
    /// </summary>
    public async Task EraseAreaAsync(int index, Rect area)
    {
        if (index < 0 || index >= PageCount) throw new ArgumentOutOfRangeException(nameof(index));
        if (EditingRestriction(index) is { } restriction) throw new InvalidOperationException(restriction);
        if (area.IsEmpty || !double.IsFinite(area.X) || !double.IsFinite(area.Y) || !double.IsFinite(area.Width) || !double.IsFinite(area.Height))
            throw new ArgumentException("Seleziona un’area valida da cancellare.", nameof(area));
        var (w, h) = PageSize(index);
        double width = w * 72 / 96d, height = h * 72 / 96d;
        // The area is clipped to the visible page in points. A selection lying wholly outside the
        // page is rejected next.
        area.Intersect(new Rect(0, 0, width, height));
        if (area.IsEmpty || area.Width <= 0 || area.Height <= 0) throw new ArgumentException("L’area da cancellare deve trovarsi nella pagina.", nameof(area));
        var pageItems = additions.Where(a => a.Page == index).ToArray();
        var touchedIds = pageItems.Where(a => area.IntersectsWith(new(new(a.X, a.Y), TextAdditionRendering.Measure(a)))).Select(a => a.Id).ToHashSet();
        // Include deeper overlaps only until the set reaches a fixpoint.
        for (int i = pageItems.Length - 1; i >= 0; i--)
            if (touchedIds.Contains(pageItems[i].Id))
            {
                // The loop walks from the last addition down. An earlier addition that overlaps a
                // touched one joins the set and is itself checked when the loop reaches its index,
                // so overlaps chain downward.
                var rectangle = new Rect(new(pageItems[i].X, pageItems[i].Y), TextAdditionRendering.Measure(pageItems[i]));
                for (int j = 0; j < i; j++)
                    if (rectangle.IntersectsWith(new(new(pageItems[j].X, pageItems[j].Y), TextAdditionRendering.Measure(pageItems[j])))) touchedIds.Add(pageItems[j].Id);
            }
        var flattened = pageItems.Where(a => touchedIds.Contains(a.Id)).ToArray();
        // The state is captured so that edits made during the awaits below can be detected before
        // the workspace is changed.
        var state = Snapshot(); int revision = StructureRevision;
        // Only the touched additions are flattened into this render. BuildPageOutput also requires
        // every page to be editable.
        using var source = await PdfRasterDocument.OpenAsync(BuildPageOutput(true, flattened));
        // The render is taken at 300 DPI, limited to 4096 pixels per side and 16,777,216 pixels in
        // total. Rgb24 uses 3 bytes per pixel.
        var rendered = new FormatConvertedBitmap(await source.RenderAtDpiAsync(index, 300, 4096, 16_777_216), PixelFormats.Rgb24, null, 0);
        int stride = rendered.PixelWidth * 3;
        var pixels = new byte[checked(stride * rendered.PixelHeight)];
        rendered.CopyPixels(pixels, stride, 0);
        // Points map to pixels in proportion. Left = 100 on a 612-point page rendered 2550 pixels
        // wide gives floor(416.67) = 416. Left and top round down and right and bottom round up,
        // so the filled block covers the whole selection.
        int left = Math.Clamp((int)Math.Floor(area.Left / width * rendered.PixelWidth), 0, rendered.PixelWidth);
        int right = Math.Clamp((int)Math.Ceiling(area.Right / width * rendered.PixelWidth), 0, rendered.PixelWidth);
        int top = Math.Clamp((int)Math.Floor(area.Top / height * rendered.PixelHeight), 0, rendered.PixelHeight);
        int bottom = Math.Clamp((int)Math.Ceiling(area.Bottom / height * rendered.PixelHeight), 0, rendered.PixelHeight);
        for (int y = top; y < bottom; y++) Array.Fill(pixels, (byte)255, y * stride + left * 3, (right - left) * 3);
        var edited = BitmapSource.Create(rendered.PixelWidth, rendered.PixelHeight, 96, 96, PixelFormats.Rgb24, null, pixels, stride);
        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(edited));
        using var imageStream = new MemoryStream();
        encoder.Save(imageStream); imageStream.Position = 0;
        using var image = XImage.FromStream(imageStream); image.Interpolate = false;
        using var pdf = new PdfSharp.Pdf.PdfDocument();
        var page = pdf.AddPage();
        // The new page has the visible size in points, and the edited image fills it.
        page.Width = XUnit.FromPoint(width); page.Height = XUnit.FromPoint(height);
        using (var graphics = XGraphics.FromPdfPage(page)) graphics.DrawImage(image, 0, 0, width, height);
        using var output = new MemoryStream(); pdf.Save(output, false);
        var bytes = output.ToArray();
        // Parse the erased source before mutating the workspace: an unusual
        // PDF must not lose its object tree or leave a partially flattened page.
        var renderer = await PdfRasterDocument.OpenAsync(bytes);
        // If the structure, additions, rotations or page order changed during the awaits, the new
        // renderer is released and nothing is applied.
        if (revision != StructureRevision || !additions.SequenceEqual(state.Additions) || !rotations.AsSpan().SequenceEqual(state.Rotations) || !pageMap.AsSpan().SequenceEqual(state.Pages))
        {
            renderer.Dispose();
            throw new InvalidOperationException("Il documento è cambiato durante la cancellazione. Riprova.");
        }
        Remember();
        extraSources.Add(new ExtraSource(bytes, renderer, true));
        // The visible index now shows page 0 of the erased source. The render already shows the
        // page in its visible orientation, so the stored rotation returns to 0.
        pageMap[index] = new(extraSources.Count, 0);
        rotations[index] = 0;
        additions.RemoveAll(a => touchedIds.Contains(a.Id));
        restrictions.Clear(); words.Clear(); StructureRevision++;
    }
    /// <summary>
    /// Copies every page of the saved output into a fresh document, carrying over title and author.
    /// The catalog keys listed in PdfEditableFormat.CatalogKeys are copied as strings when present.
    /// </summary>
    private static byte[] RebuildErasedOutput(byte[] bytes, PdfSharp.Pdf.PdfDocument source)
    {
        using var exported = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Import);
        using var output = new PdfSharp.Pdf.PdfDocument();
        output.Info.Title = source.Info.Title;
        output.Info.Author = source.Info.Author;
        output.Info.Creator = "MELBERA READER";
        foreach (var page in exported.Pages) output.AddPage(page);
        foreach (var key in PdfEditableFormat.CatalogKeys)
            if (source.Internals.Catalog.Elements.ContainsKey(key))
                output.Internals.Catalog.Elements.SetString(key, source.Internals.Catalog.Elements.GetString(key));
        using var stream = new MemoryStream(); output.Save(stream, false); return stream.ToArray();
    }

    /// <summary>
    /// visibleRegion is given in the rotated, visible frame. It is rotated back by the negative
    /// angle into the unrotated source frame and clipped to the page. The renderer draws only that
    /// part, and the result is turned to match the display.
    /// </summary>
    public async Task<BitmapSource> RenderRegionAsync(int index, Rect visibleRegion, double pixelsPerDip)
    {
        var reference = pageMap[index];
        var raster = SourceRaster(index);
        var size = raster.PageSize(reference.Page);
        int angle = rotations[index];
        var basis = angle is 90 or 270 ? new Size(size.Height, size.Width) : new Size(size.Width, size.Height);
        var sourceRegion = PageRotation.Bounds(visibleRegion, basis, -angle);
        sourceRegion.Intersect(new Rect(0, 0, size.Width, size.Height));
        var result = await raster.RenderRegionAsync(reference.Page, sourceRegion, pixelsPerDip);
        if (angle == 0) return result;
        var transformed = new TransformedBitmap(result, new RotateTransform(angle)); transformed.Freeze(); return transformed;
    }

    public async Task<TableText> ReadTableAsync(int index, Rect area)
    {
        if (!AllowsContentCopy) throw new InvalidOperationException("Il PDF non consente la copia o l’estrazione dei contenuti.");
        if (index < 0 || index >= PageCount) throw new ArgumentOutOfRangeException(nameof(index));
        // A selection smaller than one unit in either direction returns an empty table without
        // extracting anything.
        if (area.IsEmpty || area.Width < 1 || area.Height < 1) return new([], false);
        // Shares the gate with GetWordsAsync, because both read the same PdfPig documents.
        await textExtractionGate.WaitAsync();
        try
        {
            return await Task.Run(()=>
            {
                var page=SourceText(index).GetPage(pageMap[index].Page+1);
                var size=SourceRaster(index).PageSize(pageMap[index].Page);
                // The page is read unrotated and receives its unrotated size and rotation.
                // WordExport interprets the selection in the visible frame from these.
                return WordExport.ReadTable(page,new(area.Left,area.Top,area.Width,area.Height),size,rotations[index]);
            });
        }
        finally { textExtractionGate.Release(); }
    }

    // OCR adds an invisible (`3 Tr`) text layer above each recognised page's
    // original content, so scans keep their image behind the recognised words.
    public async Task<OcrSummary> RecognizeTextAsync(IEnumerable<int> pages, string language = "ita+eng", bool includeTextPages = false,
        Action<int, int>? progress = null, CancellationToken cancellation = default, Action<OcrProgress>? detailedProgress = null)
    {
        // Copy permission, language and every page's restriction are checked before any work
        // begins.
        if(!AllowsContentCopy) throw new InvalidOperationException("Il PDF non consente la copia o l’estrazione dei contenuti.");
        if(language is not ("ita" or "eng" or "ita+eng")) throw new ArgumentException("Lingua OCR non supportata.",nameof(language));
        // Sorted and distinct. Recognized pages are appended to the output in this order, and
        // output page i later replaces the visible page recognized[i].
        int[] indices=pages.Distinct().Order().ToArray();
        if(indices.Length==0 || indices.Any(i=>i<0 || i>=PageCount)) throw new ArgumentOutOfRangeException(nameof(pages));
        foreach(int index in indices) if(EditingRestriction(index) is {} restriction) throw new InvalidOperationException(restriction);
        // The snapshot and revision detect edits made during recognition. The output document
        // collects copies of the recognized pages, and imports holds their open sources.
        var state=Snapshot(); int revision=StructureRevision; using var output=new PdfSharp.Pdf.PdfDocument(); using var imports=new ImportedDocuments();
        // The engine is created only once some page actually needs recognition, so a run where
        // every page is skipped never loads it.
        OcrRecognitionEngine? engine=null;
        var recognized=new List<int>(); int skipped=0,wordCount=0; double confidence=0; int alreadyRecognized=0,existingText=0;
        try
        {
            foreach(int index in indices)
            {
                cancellation.ThrowIfCancellationRequested(); progress?.Invoke(recognized.Count+skipped,indices.Length);
                report(index,"Analisi della pagina…");
                var existing=await GetWordsAsync(index);
                bool hasOcr=ocrPages.ContainsKey(pageMap[index]);
                void classify(){ if(hasOcr) alreadyRecognized++; else existingText++; }
                // Pages that already have text are skipped unless includeTextPages is set, and the
                // counters tell earlier OCR apart from native text.
                if(existing.Count>0 && !includeTextPages) { skipped++; classify(); report(index,hasOcr?"OCR già eseguito · Testo precedente conservato":"Testo già presente · Pagina saltata"); continue; }
                report(index,"Preparazione del motore OCR…");
                if(engine is null) engine=await Task.Run(()=>new OcrRecognitionEngine(language),cancellation);
                report(index,"Preparazione dell’immagine…");
                // The render is taken at 300 DPI, limited to 6000 pixels per side and 24,000,000
                // pixels, then turned to the visible orientation.
                var source=await SourceRaster(index).RenderAtDpiAsync(pageMap[index].Page,300,6000,24_000_000);
                BitmapSource oriented=source;
                if(rotations[index]!=0)
                {
                    oriented=new TransformedBitmap(source,new RotateTransform(rotations[index]));
                    oriented.Freeze();
                }
                var size=PageSize(index);
                report(index,"Riconoscimento testo e orientamento…");
                var result=await Task.Run(()=>engine.Recognize(oriented,new(size.Width,size.Height),cancellation),cancellation);
                // Drops recognized words that overlap an existing word by more than half the
                // smaller area. With areas of 100 and 60 and an overlap of 40, 40 > 30, so the
                // word is dropped.
                var words=result.Words.Where(word=>!existing.Any(other=>{var common=Rect.Intersect(word.Bounds,other.Bounds); return !common.IsEmpty && common.Width*common.Height>Math.Min(word.Bounds.Width*word.Bounds.Height,other.Bounds.Height*other.Bounds.Width)*.5;})).ToArray();
                if(words.Length==0) { skipped++; if(existing.Count>0) classify(); report(index,hasOcr?"OCR già eseguito · Testo precedente conservato":existing.Count>0?"Testo già presente · Nessuna aggiunta necessaria":"Nessun testo riconosciuto nella pagina"); continue; }
                cancellation.ThrowIfCancellationRequested();
                report(index,"Integrazione del testo riconosciuto…");
                var reference=pageMap[index];
                // Each source is opened once per run, and the original page is copied into the
                // output so the new text sits over its own content.
                if(!imports.Documents.TryGetValue(reference.Source,out var imported)) imports.Documents[reference.Source]=imported=PdfReader.Open(new MemoryStream(SourceBytes(index)),PdfDocumentOpenMode.Import);
                var page=output.AddPage(imported.Pages[reference.Page]);
                page.Elements.SetString("/MelberaReaderOcr","v1");
                var rasterBasis=SourceRaster(index).PageSize(reference.Page);
                // The text rotation reported by the engine, expressed relative to the stored page
                // orientation and not the visible one.
                int correction=PageRotation.Normalize(result.TextRotation-rotations[index]);
                // The output page is written without the user rotation, which stays in rotations.
                // Word boxes are therefore turned back into the unrotated frame.
                var writtenWords=rotations[index]==0?words:words.Select(word=>word with { Bounds=PageRotation.Bounds(word.Bounds,new(size.Width,size.Height),-rotations[index]) }).ToArray();
                using (var graphics=XGraphics.FromPdfPage(page,XGraphicsPdfPageOptions.Append))
                {
                    // Appends to the page content under PdfObjectWriter's transform for this page
                    // and raster size.
                    graphics.MultiplyTransform(PdfObjectWriter.VisiblePageTransform(page,rasterBasis,graphics.PageSize.Height));
                    var font=new XFont("Arial",12); var brush=XBrushes.Black;
                    foreach(var word in writtenWords)
                    {
                        // Words whose measured width is zero are skipped, because the horizontal
                        // scale divides by it.
                        double natural=graphics.MeasureString(word.Text,font).Width; if(natural<=0) continue;
                        var graphicsState=graphics.Save();
                        // Box coordinates in WPF units are converted to points.
                        graphics.TranslateTransform(word.Bounds.Left*72/96,word.Bounds.Top*72/96);
                        // Tesseract's text rotation is relative to the returned
                        // oriented image. Bounds are therefore measured as
                        // unrotated text and offset about their visible origin,
                        // just as additions and links use visible geometry.
                        var unrotated=correction is 90 or 270?new Size(word.Bounds.Height*72/96,word.Bounds.Width*72/96):new Size(word.Bounds.Width*72/96,word.Bounds.Height*72/96);
                        var offset=ObjectRotation.Offset(unrotated,correction); graphics.TranslateTransform(offset.X,offset.Y);
                        graphics.RotateTransform(correction);
                        // Stretches the measured text width to the box width, so the invisible
                        // word covers the same area as the visible one.
                        graphics.ScaleTransform(unrotated.Width/natural,unrotated.Height/9);
                        graphics.DrawString(word.Text,font,brush,new XPoint(0,-3),XStringFormats.TopLeft);
                        graphics.Restore(graphicsState);
                    }
                }
                // The content stream just appended by XGraphics is the last one in the page's
                // contents array.
                var layer=page.Contents.Elements.GetDictionary(page.Contents.Elements.Count-1);
                // PDF text rendering mode 3 keeps the recognised words invisible.
                var text=Encoding.Latin1.GetString(layer.Stream.UnfilteredValue);
                // Inserts "3 Tr" after each line holding only BT, making every text object of the
                // layer invisible.
                text=Regex.Replace(text,@"(?m)^[ \t]*BT[ \t]*\r?$","BT\n3 Tr");
                // The stream is written back as plain bytes, so its compression entries are
                // removed to match.
                layer.Elements.Remove("/Filter");layer.Elements.Remove("/DecodeParms");
                layer.Stream.Value=Encoding.Latin1.GetBytes(text);
                recognized.Add(index);wordCount+=words.Length;confidence+=result.Confidence;
                report(index,"Pagina elaborata");
            }
            cancellation.ThrowIfCancellationRequested();
            // When nothing was recognized, the workspace is left unchanged and only the summary is
            // returned.
            if(recognized.Count==0) { report(null,"Elaborazione completata"); return summary(); }
            report(null,"Completamento del documento…");
            using var exported=new MemoryStream();
            output.Save(exported,false);
            var data=exported.ToArray();
            var renderer=await PdfRasterDocument.OpenAsync(data);
            // Recognized pages are applied only if the run was not cancelled and the document did
            // not change. Otherwise the renderer is released, and cancellation takes precedence
            // over the change error.
            if(cancellation.IsCancellationRequested || revision!=StructureRevision || !additions.SequenceEqual(state.Additions) || !rotations.AsSpan().SequenceEqual(state.Rotations) || !pageMap.AsSpan().SequenceEqual(state.Pages))
            {
                renderer.Dispose();
                cancellation.ThrowIfCancellationRequested();
                throw new InvalidOperationException("Il documento è cambiato durante l’OCR. Riprova.");
            }
            Remember();extraSources.Add(new ExtraSource(data,renderer));
            // Output page i holds the recognized version of visible page recognized[i].
            for(int i=0;i<recognized.Count;i++) pageMap[recognized[i]]=new(extraSources.Count,i);
            words.Clear();restrictions.Clear();StructureRevision++;progress?.Invoke(indices.Length,indices.Length);report(null,"Elaborazione completata");
            return summary();
        }
        finally
        {
            // The engine is disposed on success, cancellation or failure.
            engine?.Dispose();
        }
        // The confidence is averaged over recognized pages only, and is 0 when none were
        // recognized.
        OcrSummary summary() => new(recognized.Count,skipped,wordCount,recognized.Count==0?0:confidence/recognized.Count){ AlreadyRecognizedPages=alreadyRecognized, ExistingTextPages=existingText};
        void report(int? page,string stage)
        {
            // The current page is reported 1-based, and null marks a whole-document stage.
            detailedProgress?.Invoke(new(recognized.Count+skipped,indices.Length,page is int p?p+1:null,stage));
        }
    }

    /// <summary>
    /// Builds an editable working copy of a finalized file with PdfWorkingCopy on the thread pool.
    /// The source is the loaded bytes, which must be unchanged, since IsDirty is checked. The
    /// result is written to a temporary file beside the destination and then moved over it. The
    /// destination must be a new .pdf path.
    /// </summary>
    public async Task CreateWorkingCopyAsync(string destination,IProgress<(int Done,int Total)>? progress=null,CancellationToken cancellation=default)
    {
        destination=Path.GetFullPath(destination);
        if(!Path.GetExtension(destination).Equals(".pdf",StringComparison.OrdinalIgnoreCase) || destination.Equals(FilePath,StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Scegli un nuovo file .pdf per la copia di lavoro.");
        if(!CanCreateWorkingCopy || IsDirty) throw new InvalidOperationException("Apri un PDF finalizzato da MELBERA Reader per creare la copia di lavoro.");
        var source=original;
        var bytes=await Task.Run(()=>PdfWorkingCopy.Build(source,progress,cancellation),cancellation);
        string temporary=Path.Combine(Path.GetDirectoryName(destination)!,".melbera-"+Guid.NewGuid().ToString("N")+".pdf");
        // Cancellation is checked again after writing, so a run cancelled late leaves the
        // destination untouched. The finally block deletes the temporary file.
        try { await File.WriteAllBytesAsync(temporary,bytes,cancellation); cancellation.ThrowIfCancellationRequested(); File.Move(temporary,destination,true); }
        finally { if(File.Exists(temporary)) File.Delete(temporary); }
    }
}
