/*
 * Holds the state and core flow of the main reader window. The constructor fills the controls and
 * libraries, and the tool handlers switch modes by resetting to reading mode first. Update checks
 * run from a timer or a menu item. Document work goes through RunCoreAsync: the busy flag admits
 * one operation at a time, and background page, link and word work is awaited before the action
 * runs. Async results are kept only if the page index and pageContentEpoch still match the values
 * captured when the work began. DrawAdditions rebuilds the page overlay in a fixed layer order.
 */
using System.Diagnostics;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Runtime.InteropServices;

namespace Melbera.Reader;

public partial class MainWindow : Window
{
    /// <summary>
    /// The loaded document. PageCount 0 means nothing is open, and RestoreToolAsync then leaves
    /// every mode off.
    /// </summary>
    private readonly PdfWorkspace workspace = new();
    /// <summary>
    /// OpenPathAsync resets this to 1. Scale turns it into device-independent pixels per PDF point.
    /// </summary>
    private double zoom = 1;
    /// <summary>
    /// Words of the current page. LoadWordsAsync replaces them only while the page and content
    /// epoch are unchanged, and uses an empty list after a failure.
    /// </summary>
    private IReadOnlyList<PdfWord> pageWords = Array.Empty<PdfWord>();
    /// <summary>
    /// Word indices into pageWords, where -1 means no selection. They may be in either order: start
    /// 5 and end 2 highlight words 2 to 5.
    /// </summary>
    private int selectionStart = -1, selectionEnd = -1;
    private IReadOnlyList<SearchHit> hits = Array.Empty<SearchHit>();
    /// <summary>
    /// Position in hits, where -1 means no current hit.
    /// </summary>
    private int hitIndex = -1;
    private int tablePage = -1;
    private readonly Dictionary<int, IReadOnlyList<PdfLink>> pageLinks = new();
    /// <summary>
    /// Keyed by link epoch as well as page, so a page queued under an older epoch does not count as
    /// queued under a newer one.
    /// </summary>
    private readonly HashSet<(int Epoch, int Page)> queuedLinkPages = new();
    /// <summary>
    /// RunCoreAsync awaits this when waitForAnalysis is set, so link loading finishes before the
    /// action runs.
    /// </summary>
    private Task linkLoadingTask = Task.CompletedTask;
    private LinkSecuritySettings linkSecurity = new();
    private readonly Dictionary<int, PagePreview> previews = new();
    private readonly Dictionary<int, BitmapSource> pageBitmaps = new();
    private readonly Dictionary<int, Task<BitmapSource>> renderingPages = new();
    private Task scrollTask = Task.CompletedTask;
    private readonly Stopwatch ocrElapsed = new();
    private Task detailTask = Task.CompletedTask;
    private readonly UpdateClient updateClient = new();
    private readonly CancellationTokenSource updateCancellation = new();
    /// <summary>
    /// Fires every six hours once StartUpdateChecks starts it. Each tick checks only while
    /// automaticUpdates is set.
    /// </summary>
    private readonly DispatcherTimer updateTimer = new() { Interval = TimeSpan.FromHours(6) };
    private bool automaticUpdates = true;
    private readonly List<string> recentFiles = new();
    private ClientState startupState = new();
    /// <summary>
    /// Generated once for each window instance.
    /// </summary>
    private readonly Guid pageDragOwner = Guid.NewGuid();
    private Task pagePrefetchTask = Task.CompletedTask;
    private int pagePrefetchDirection = 1;
    private readonly Dictionary<int, BitmapSource> pageFallbacks = new();
    /// <summary>
    /// Order of page indices for the pageFallbacks entries.
    /// </summary>
    private readonly LinkedList<int> fallbackLru = new();
    private Task visibleWordsTask = Task.CompletedTask;
    /// <summary>
    /// The two libraries differ only in the second constructor argument.
    /// </summary>
    private readonly StampLibrary stampLibrary = new(null, false);
    private readonly StampLibrary signatureLibrary = new(null, true);
    private readonly ObservableCollection<ThumbnailItem> thumbnailItems = new();
    private Task thumbnailTask = Task.CompletedTask;
    /// <summary>
    /// Default widths in effect until other values are stored.
    /// </summary>
    private double lastThumbnailsWidth = 190, lastToolsWidth = 300;
    private FinalizationQuality finalizationQuality = FinalizationQuality.High;
    /// <summary>
    /// Not readonly, so it can be replaced. The default passes IntPtr.Zero as the handle argument
    /// to EmailBridge.ComposeAsync.
    /// </summary>
    private Func<EmailAttachment, MailClientRegistration, Task<ComposeResult>> composeEmail =
        (attachment, client) => EmailBridge.ComposeAsync(attachment, IntPtr.Zero, client);
    /// <summary>
    /// These three are null when the matching constructor arguments are omitted.
    /// </summary>
    private readonly Func<LinkAddress, CancellationToken, Task<LinkCheck>>? linkChecker;
    private readonly Action<Uri>? linkOpener;
    private readonly string? statePath;
    private readonly CodedTextLibrary codedTextLibrary;
    /// <summary>
    /// While busy is set, RunCoreAsync and most commands return at once. The syncing flags make
    /// selection handlers ignore changes made by code.
    /// </summary>
    private bool busy, syncing, syncingToolChoice, syncingToolView, showAllTools, revealActiveTool, updatingViewport;
    private bool textMode, selectMode, selecting, dragged, tablePreviewOpen, externalLinkDialogOpen, composingEmail;
    private bool scrolling, scrollPending, scrollSuspended, zoomingWithWheel, detailRunning, pagePrefetchRunning;
    private bool thumbnailDragging, thumbnailPending, thumbnailRunning, thumbnailSuspended, thumbnailSyncing;
    private bool ocrDialogOpen, ocrHintDismissed, checkingUpdates, closingRequested, allowClose;
    /// <summary>
    /// Epoch counters: a result captured under an older value is discarded. LoadWordsAsync does
    /// this with pageContentEpoch.
    /// </summary>
    private int pageIndex, linkEpoch, pageContentEpoch, thumbnailVersion, wheelEpoch;
    private string? restriction, pendingUpdate, signingClientPath;
    private Guid? selectedId;
    private TextAddition? inlineDraft, dragItem, rotationPreview;
    private Rect? tableArea;
    private int? thumbnailDragCandidate;
    private Point dragStart, dragPosition, panOffset, thumbnailDragStart, thumbnailDragPoint;
    private Point? panStart, wheelPoint;
    private double? wheelTarget;
    private MouseButton panButton;
    private PdfScrollLayout? scrollLayout;
    private DetailRequest? detailRequest, displayedDetail;
    private PrefetchRequest? pendingPagePrefetch;
    private PageDrag? currentPageDrag;
    private FullScreenSnapshot? fullScreen;
    private Expander? displayedToolSection, displayedAppearanceSection, toolPanelOverride;
    private CancellationTokenSource? ocrCancellation, pagePrefetchCancellation;
    private OcrProgress? ocrProgress;
    private DocumentTool lastTool;
    private DocumentSource? documentSource;
    private WindowsReaderRelease? availableUpdate;
    private Border? rotationBox;
    private System.Windows.Shapes.Line? rotationStem;
    private DispatcherTimer? thumbnailDragTimer;
    private ThumbnailDropAdorner? thumbnailDropAdorner;
    private ScrollViewer? thumbnailScroll;
    /// <summary>
    /// MinimumZoom and MaximumZoom are zoom factors; a zoom of 1 corresponds to Scale 96/72.
    /// </summary>
    private const double MinimumZoom = .25, MaximumZoom = 4, MinimumToolsWidth = 260, RotationHandleRadius = 11;
    /// <summary>
    /// Pixel caps for the full-page rasters (at most 8) and for the low-resolution fallback frames
    /// (at most 24, each under 960 px on its longer side).
    /// </summary>
    private const long FullPagePixelBudget = 48_000_000, FallbackPixelBudget = 12_000_000;
    /// <summary>
    /// Entries in the recent-files menu.
    /// </summary>
    private const int RecentFileLimit = 10;
    private const int ThumbnailImageLimit = 10;
    /// <summary>
    /// Data format name used together with pageDragOwner.
    /// </summary>
    private const string PageDragFormat = "Melbera.Reader.PageDrag";

    /// <summary>
    /// Every parameter is optional. The link delegates and statePath are stored as given, and
    /// codedTextPath is passed to CodedTextLibrary.
    /// </summary>
    public MainWindow(string? statePath = null, string? codedTextPath = null,
        Func<LinkAddress, CancellationToken, Task<LinkCheck>>? linkChecker = null, Action<Uri>? linkOpener = null)
    {
        this.linkChecker = linkChecker;
        this.linkOpener = linkOpener;
        this.statePath = statePath;
        codedTextLibrary = new CodedTextLibrary(codedTextPath);
        // Set while InitializeComponent and the font list run, so ToolViewChoice_Changed and
        // ToolChoice_Changed return early during setup.
        syncing = true;
        InitializeComponent();
        InitializeWindowChrome();
        FontInput.ItemsSource = Fonts.SystemFontFamilies.Select(f => f.Source).OrderBy(f => f).ToArray();
        FontInput.SelectedItem = "Arial";
        // Portable installs get a suffix after the release label.
        ReleaseLabel.Text = AppInfo.ReleaseLabel + (ApplicationStorage.Current.IsPortable ? " · Portable" : "");
        ThumbnailList.ItemsSource = thumbnailItems;
        syncing = false;
        // These steps run after syncing is cleared, so selection changes they cause reach the
        // handlers.
        InitializeStampLibrary();
        InitializeSignatureLibrary();
        InitializeCodedTexts();
        ApplyClientState();
        InitializeRecentFiles();
        // Nested expanders raise the same routed events, so each section reacts only when it is
        // the event's original source.
        foreach (var section in MainToolSections)
        {
            section.Expanded += (_, e) => { if (ReferenceEquals(e.OriginalSource, section)) SyncToolAppearance(); };
            section.Collapsed += (_, e) => { if (ReferenceEquals(e.OriginalSource, section)) SyncToolAppearance(); };
        }
        UpdateToolPanel();
    }

    /// <summary>
    /// Shows the appearance panel and the editing note together. Both are visible only when the
    /// displayed appearance section is expanded and is the text, coded-text, stamp or signature
    /// section.
    /// </summary>
    private void SyncToolAppearance()
    {
        var owner = displayedAppearanceSection;
        var visible = owner?.IsExpanded == true &&
            (ReferenceEquals(owner, TextExpander) || ReferenceEquals(owner, CodedTextsExpander) ||
             ReferenceEquals(owner, StampsExpander) || ReferenceEquals(owner, SignaturesExpander));
        ToolAppearancePanel.Visibility = ObjectEditingNote.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Index 1 selects the all-tools view; any other non-negative index selects the single-tool
    /// view. The choice is saved with the client state.
    /// </summary>
    private void ToolViewChoice_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (!IsInitialized || syncing || syncingToolView || ToolViewChoice.SelectedIndex < 0) return;
        showAllTools = ToolViewChoice.SelectedIndex == 1;
        UpdateToolPanel();
        SaveClientState();
    }

    /// <summary>
    /// Works only in the all-tools view. Tag "expand" expands every section in SectionNames, and
    /// any other tag collapses them; the panel then scrolls to the top.
    /// </summary>
    private void ToolExpansion_Click(object? sender, RoutedEventArgs e)
    {
        if (!showAllTools || sender is not FrameworkElement button) return;
        var expanded = Equals(button.Tag, "expand");
        foreach (var name in SectionNames)
            ((Expander)FindName(name)!).IsExpanded = expanded;
        SyncToolAppearance();
        ToolsScroll.ScrollToTop();
        SaveClientState();
    }

    /// <summary>
    /// Switches to the chosen tool by first falling back to reading mode and then invoking that
    /// tool's click handler. If CommitInlineText fails, UpdateToolPanel restores the panel and
    /// nothing changes.
    /// </summary>
    private void ToolChoice_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (!IsInitialized || syncing || syncingToolChoice || busy || ToolChoice.SelectedItem is not ComboBoxItem item) return;
        string? tag = item.Tag as string;
        // Captured before CommitInlineText runs. The inline draft's text comes first; otherwise
        // the selected addition's text is used, but only if it is not a stamp.
        string? textToCode = tag == nameof(CodedTextsExpander)
            ? inlineDraft?.Text ?? (Selected?.Stamp is null ? Selected?.Text : null) : null;
        if (!CommitInlineText()) { UpdateToolPanel(); return; }

        // Clears every mode, so the handler below starts from reading mode. The "Reading" tag
        // stops here.
        ReadingMode_Click(sender, new RoutedEventArgs());
        if (tag == "Reading") return;
        // When there is text, choosing coded texts creates a new coded text prefilled with it
        // instead of placing an existing one.
        if (!string.IsNullOrWhiteSpace(textToCode))
        {
            NewCodedText_Click(sender, new RoutedEventArgs());
            CodedTextValueInput.Text = textToCode;
            RevealTool(CodedTextsExpander);
            CodedTextCodeInput.Focus();
            StatusLabel.Text = "Testo corrente pronto · Assegna un codice e premi Memorizza";
            return;
        }
        switch (tag)
        {
            case nameof(HandExpander): HandMode_Click(sender, new RoutedEventArgs()); break;
            case nameof(TextExpander): TextMode_Click(sender, new RoutedEventArgs()); break;
            case nameof(SelectExpander): SelectMode_Click(sender, new RoutedEventArgs()); break;
            case nameof(EraserExpander): EraserMode_Click(sender, new RoutedEventArgs()); break;
            case nameof(TableExpander): TableMode_Click(sender, new RoutedEventArgs()); break;
            case nameof(StampsExpander): PlaceStamp_Click(sender, new RoutedEventArgs()); break;
            case nameof(SignaturesExpander): PlaceSignature_Click(sender, new RoutedEventArgs()); break;
            case nameof(CodedTextsExpander): PlaceCodedText_Click(sender, new RoutedEventArgs()); break;
        }
        // Tags that name an Expander open that section. Tags with no matching element are ignored.
        if (tag is not null && FindName(tag) is Expander section)
            RevealTool(section);
    }

    /// <summary>
    /// Ends panning only when the tool changes, and clears any panel override. Every tool except
    /// Reading asks for its section to be revealed.
    /// </summary>
    private void RememberTool(DocumentTool tool)
    {
        StopWheelZoom();
        if (tool != lastTool) EndPan();
        lastTool = tool;
        toolPanelOverride = null;
        revealActiveTool = tool != DocumentTool.Reading;
    }

    /// <summary>
    /// Reapplies lastTool after a document loads, with all modes cleared first. CopyTable and
    /// SelectText depend only on AllowsContentCopy. Editing tools return only when the current page
    /// has no editing restriction; otherwise the window stays in reading mode.
    /// </summary>
    private async Task RestoreToolAsync()
    {
        textMode = selectMode = false;
        StopEraser();
        StopTable();
        pendingStamp = null;
        pendingCodedText = null;
        if (workspace.PageCount == 0) return;
        restriction = workspace.EditingRestriction(pageIndex);
        if (lastTool == DocumentTool.CopyTable)
        {
            tableMode = workspace.AllowsContentCopy;
        }
        else if (lastTool == DocumentTool.SelectText)
        {
            if (workspace.AllowsContentCopy)
            {
                selectMode = true;
                // Word selection needs the current page's words, so they load before selection
                // begins.
                await LoadWordsAsync();
            }
        }
        else if (restriction is null) switch (lastTool)
        {
            case DocumentTool.Text: textMode = true; break;
            case DocumentTool.Eraser: eraserMode = true; break;
            case DocumentTool.Stamp: pendingStamp = StampChoice.SelectedItem as StampDefinition; break;
            case DocumentTool.Signature: pendingStamp = SignatureChoice.SelectedItem as StampDefinition; break;
            case DocumentTool.CodedText:
                // A coded text is placed through text mode with its text pending. If nothing is
                // chosen, text mode stays off.
                if (CodedTextChoice.SelectedItem is CodedText code) { pendingCodedText = code.Text; textMode = true; }
                break;
        }
    }

    private void ReadingMode_Click(object sender, RoutedEventArgs e)
    {
        // Returns without changes while busy or when pending inline text cannot be committed.
        if (busy || !CommitInlineText()) return;
        CancelDrag();
        StopEraser();
        StopTable();
        textMode = selectMode = false;
        pendingStamp = null;
        pendingCodedText = null;
        selectedId = null;
        SyncTextAngle(textInsertionAngle);
        RememberTool(DocumentTool.Reading);
        ClearTextSelection();
        DrawAdditions();
        UpdateControls();
        StatusLabel.Text = "Modalità lettura";
    }

    /// <summary>
    /// Opens a tool section in the tools panel, leaving full screen first. It drops to reading mode
    /// when the active tool belongs to another section. It also does so in reading mode when a
    /// different section is displayed and an inline draft or selection exists.
    /// </summary>
    private void RevealTool(Expander section)
    {
        if (IsFullScreen) ExitFullScreen();
        if (ToolSection(lastTool) != section &&
            (lastTool != DocumentTool.Reading || (!ReferenceEquals(displayedToolSection, section) && (inlineDraft ?? Selected) is not null)))
            ReadingMode_Click(this, new RoutedEventArgs());
        toolPanelOverride = section;
        SetToolsVisible(true);
        section.IsExpanded = true;
        // The text section also opens its font, size, colour and angle sub-sections.
        if (ReferenceEquals(section, TextExpander))
            FontExpander.IsExpanded = FontSizeExpander.IsExpanded = ColorExpander.IsExpanded = TextAngleExpander.IsExpanded = true;
        UpdateToolPanel();
        section.BringIntoView();
    }

    /// <summary>
    /// Packaged installs return before the timer starts. Otherwise one check starts at once without
    /// being awaited, if automatic checks are on.
    /// </summary>
    public void StartUpdateChecks()
    {
        if (UpdateInstallation.IsPackaged) return;
        updateTimer.Tick += async (_, _) => { if (automaticUpdates) await CheckUpdatesAsync(manual: false); };
        updateTimer.Start();
        if (automaticUpdates) _ = CheckUpdatesAsync(manual: false);
    }

    /// <summary>
    /// Only one check runs at a time. Automatic checks fail silently, while manual ones report each
    /// outcome in a message box.
    /// </summary>
    private async Task CheckUpdatesAsync(bool manual)
    {
        if (checkingUpdates || navigationDisposed) return;
        if (UpdateInstallation.IsPackaged)
        {
            if (manual) MessageBox.Show(this, "Gli aggiornamenti di questa installazione sono gestiti dal canale MSIX/Store.",
                "Aggiornamenti");
            return;
        }
        checkingUpdates = true;
        CheckUpdatesMenuItem.IsEnabled = false;
        try
        {
            var release = await updateClient.CheckAsync(updateCancellation.Token);
            if (navigationDisposed) return;
            // A release needing a newer Windows build returns before availableUpdate is assigned.
            // For example, build 22000 required on build 19045 leaves the previous value and
            // button unchanged.
            if (release.MinWindowsBuild > Environment.OSVersion.Version.Build)
            {
                if (manual) MessageBox.Show(this, "La nuova versione richiede una versione più recente di Windows.",
                    "Aggiornamenti");
                return;
            }
            // A release that is not newer clears availableUpdate, collapses the button and empties
            // its text.
            availableUpdate = release.IsNewerThan(AppInfo.Release) ? release : null;
            UpdateAvailableButton.Visibility = availableUpdate is null ? Visibility.Collapsed : Visibility.Visible;
            UpdateAvailableButton.Content = availableUpdate is null
                ? "" : $"Aggiorna · {release.Version}";
            if (manual && !busy) ShowUpdateDialog();
        }
        catch (OperationCanceledException)
        {
            if (manual && !navigationDisposed)
                MessageBox.Show(this, "Controllo aggiornamenti interrotto o scaduto. Riprova quando la connessione è disponibile.",
                    "Aggiornamenti");
        }
        catch (Exception exception)
        {
            if (manual && !navigationDisposed)
                MessageBox.Show(this, "Impossibile controllare gli aggiornamenti. " + exception.Message, "Aggiornamenti");
        }
        finally
        {
            checkingUpdates = false;
            // The menu item is re-enabled on every exit path unless navigation was disposed.
            if (!navigationDisposed) CheckUpdatesMenuItem.IsEnabled = true;
        }
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e) =>
        await CheckUpdatesAsync(manual: true);

    private void UpdateAvailable_Click(object sender, RoutedEventArgs e)
    {
        if (!busy) ShowUpdateDialog();
    }

    /// <summary>
    /// Stores the automatic-check choice from the dialog. A failed save is shown in the status bar
    /// and not thrown. A chosen download is kept in pendingUpdate, then the window closes.
    /// </summary>
    private void ShowUpdateDialog()
    {
        var dialog = new UpdateDialog(availableUpdate, automaticUpdates, updateClient) { Owner = this };
        dialog.ShowDialog();
        automaticUpdates = dialog.AutomaticChecks;
        try { SaveClientState(); }
        catch (Exception exception) { StatusLabel.Text = "Impostazione aggiornamenti non salvata: " + exception.Message; }
        if (dialog.Download is not null)
        {
            pendingUpdate = dialog.Download;
            Close();
        }
    }

    private void DefaultApps_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var uri = "ms-settings:defaultapps";
            var application = "MELBERA Reader";
            // Unpackaged installs first register the running executable's path, then open the
            // settings page the plan names instead of the generic one.
            if (!UpdateInstallation.IsPackaged)
            {
                var plan = DefaultPdfApplication.Plan(System.IO.Path.Combine(AppContext.BaseDirectory, "Melbera.Reader.exe"),
                    ApplicationStorage.Current.IsPortable);
                DefaultPdfApplication.Register(plan);
                uri = plan.SettingsUri;
                application = plan.Name;
            }
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            StatusLabel.Text = $"In Windows scegli {application} per .pdf e conferma la scelta." +
                (ApplicationStorage.Current.IsPortable ? " Mantieni collegata la chiavetta; se cambia percorso ripeti il comando." : "");
        }
        catch (Exception exception) { ShowError(exception); }
    }

    /// <summary>
    /// Offers a name in the current document's folder, for example Report.pdf becomes "Report -
    /// copia di lavoro.pdf", then opens the created file.
    /// </summary>
    private async void WorkingCopy_Click(object sender, RoutedEventArgs e)
    {
        if (busy || !workspace.CanCreateWorkingCopy) return;
        var dialog = new SaveFileDialog
        {
            Title = "Crea copia di lavoro",
            Filter = "Documenti PDF (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = Path.GetFileNameWithoutExtension(CurrentDocumentPath) + " - copia di lavoro.pdf",
            InitialDirectory = Path.GetDirectoryName(CurrentDocumentPath)
        };
        if (dialog.ShowDialog(this) != true) return;
        var created = false;
        // created stays false if RunAsync skips the action because the window is busy, or if the
        // action throws.
        await RunAsync(async () => created = await MakeWorkingCopyAsync(dialog));
        if (!created) return;
        await OpenPathAsync(dialog.FileName);
        // OpenPathAsync can return without opening, so the message appears only when the new file
        // is really the open one.
        if (workspace.FilePath.Equals(dialog.FileName, StringComparison.OrdinalIgnoreCase))
            StatusLabel.Text = "Copia di lavoro · Puoi aggiungere testi, timbri e firme. Il contenuto già finalizzato è incorporato nello sfondo delle pagine.";
    }

    /// <summary>
    /// True while a converted source is open and the workspace still points at the PDF made from
    /// it. Paths are compared case-insensitively.
    /// </summary>
    private bool RequiresPdfSave => documentSource is { IsConverted: true } &&
        string.Equals(workspace.FilePath, documentSource.PdfPath, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For converted documents, names derived from this refer to the original file, not the
    /// intermediate PDF.
    /// </summary>
    private string CurrentDocumentPath => RequiresPdfSave ? documentSource!.OriginalPath : workspace.FilePath;

    /// <summary>
    /// Null when selectedId is null or no addition has that id.
    /// </summary>
    private TextAddition? Selected => workspace.Additions.FirstOrDefault(a => a.Id == selectedId);

    /// <summary>
    /// PDF points are 1/72 inch and WPF units 1/96 inch, so zoom 1 gives 1.333 and zoom 2 gives
    /// 2.667.
    /// </summary>
    private double Scale => zoom * 96 / 72;

    /// <summary>
    /// Opens a file after confirming pending changes. The new source is opened and loaded before
    /// the old one is disposed. If loading throws, the new source is disposed and the previous
    /// document stays.
    /// </summary>
    public async Task OpenPathAsync(string path)
    {
        if (busy || !await ConfirmChangesAsync()) return;
        await RunAsync(async () =>
        {
            await SuspendScrollAsync();
            StatusLabel.Text = "Apertura del documento…";
            var next = await DocumentSource.OpenAsync(path);
            try { await workspace.LoadAsync(next.PdfPath); }
            catch { next.Dispose(); throw; }
            documentSource?.Dispose();
            documentSource = next;
            ocrHintDismissed = false;
            OcrProgressLabel.Text = "";
            // Per-document state is reset before the tool is restored and the first page rendered.
            ResetPageStrip();
            pageIndex = 0;
            zoom = 1;
            textMode = selectMode = false;
            StopEraser();
            StopTable();
            selectedId = null;
            pendingStamp = null;
            pendingCodedText = null;
            ClearTextSelection();
            InvalidateSearch();
            await RestoreToolAsync();
            await RenderAsync();
            ResetThumbnails();
            DocumentScroll.ScrollToTop();
            DocumentScroll.ScrollToLeftEnd();
            // Shows the first available of: read-only reason, source reading notice, import notice
            // for converted files, ordinary notice.
            StatusLabel.Text = workspace.ReadOnlyReason ?? documentSource?.ReadingNotice ??
                (RequiresPdfSave ? "Documento importato · L’originale è conservato · Salva o esporta per creare una copia" :
                    "Documento aperto · Seleziona una casella, oppure attiva «Inserisci testo»");
            // Skipped when any step above throws, so only files that opened are remembered.
            RememberRecentFile(path);
        });
    }

    private void ShowError(Exception ex) => MessageBox.Show(
        this, ex.Message, AppInfo.Title, MessageBoxButton.OK, MessageBoxImage.Warning);

    private Task RunAsync(Func<Task> action) => RunCoreAsync(action, waitForAnalysis: true);

    /// <summary>
    /// Runs one operation at a time under the busy flag; a call made while busy returns without
    /// running the action. viewportOnly keeps the normal cursor, control state and thumbnails.
    /// Exceptions are shown, not rethrown. The finally block clears the flags and requests visible
    /// pages and thumbnails again.
    /// </summary>
    private async Task RunCoreAsync(Func<Task> action, bool waitForAnalysis, bool viewportOnly = false)
    {
        if (busy) return;
        StopWheelZoom();
        EndPan();
        CancelDrag();
        busy = true;
        updatingViewport = viewportOnly;
        if (!viewportOnly)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            UpdateControls();
        }
        try
        {
            await SuspendScrollCoreAsync(false);
            if (waitForAnalysis)
            {
                // Mutating pages must not rebuild/dispose the preview they edit, and a
                // low-priority refresh already in flight must not finish over them.
                await pagePrefetchTask;
                await SuspendPageDetailsAsync();
                await linkLoadingTask;
                await visibleWordsTask;
            }
            if (!viewportOnly)
                await SuspendThumbnailsAsync();
            await action();
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Operazione non completata";
            ShowError(ex);
        }
        finally
        {
            busy = false;
            updatingViewport = false;
            // Cleared here because the SuspendScrollCoreAsync call above is not matched by another
            // resume.
            scrollSuspended = false;
            if (!viewportOnly)
            {
                thumbnailSuspended = false;
                Mouse.OverrideCursor = null;
            }
            UpdateControls();
            RequestVisiblePages();
            RequestThumbnails();
        }
    }

    /// <summary>
    /// Shows the document area, renders the active page and waits for it, then refreshes the
    /// preview scenes. The scroll suspension is lifted even if rendering throws.
    /// </summary>
    private async Task RenderAsync()
    {
        await SuspendScrollCoreAsync(false);
        try
        {
            EnsurePageStrip();
            Welcome.Visibility = Visibility.Collapsed;
            DocumentScroll.Visibility = Visibility.Visible;
            await RenderActivePageAsync(waitForRender: true);
            RefreshPreviewScenes();
        }
        finally { scrollSuspended = false; }
    }

    /// <summary>
    /// Captures the page and content epoch before awaiting. A result or error that arrives after
    /// the page changed, the epoch advanced or navigation was disposed is dropped, so it never
    /// overwrites newer words.
    /// </summary>
    private async Task LoadWordsAsync()
    {
        var page = pageIndex;
        var generation = pageContentEpoch;
        try
        {
            var words = await workspace.GetWordsAsync(page);
            if (navigationDisposed || page != pageIndex || generation != pageContentEpoch) return;
            pageWords = words;
        }
        catch (Exception exception)
        {
            if (navigationDisposed || page != pageIndex || generation != pageContentEpoch) return;
            pageWords = Array.Empty<PdfWord>();
            StatusLabel.Text = "Estrazione del testo non disponibile: " + exception.Message;
        }
    }

    /// <summary>
    /// Rebuilds the page overlay, keeping the inline editor element so it is not recreated. Layers
    /// are added bottom to top: links, selection highlight, additions, eraser and table marks,
    /// rotation handle, then the editor.
    /// </summary>
    private void DrawAdditions()
    {
        foreach (var child in TextCanvas.Children.Cast<UIElement>()
                     .Where(element => !ReferenceEquals(element, inlineEditor)).ToArray())
            TextCanvas.Children.Remove(child);
        DrawPageLinks(pageIndex, TextCanvas);
        // Indices beyond pageWords.Count are skipped, so a selection kept from longer word data
        // draws only the words that exist.
        if (selectionStart >= 0 && selectionEnd >= 0)
            for (var index = Math.Min(selectionStart, selectionEnd); index <= Math.Max(selectionStart, selectionEnd) && index < pageWords.Count; index++)
            {
                // Alpha 80 of 255 gives a translucent blue that leaves the words readable.
                var rectangle = new System.Windows.Shapes.Rectangle { Width = pageWords[index].Bounds.Width * zoom, Height = pageWords[index].Bounds.Height * zoom, Fill = new SolidColorBrush(Color.FromArgb(80, 37, 99, 235)) };
                rectangle.IsHitTestVisible = false;
                Canvas.SetLeft(rectangle, pageWords[index].Bounds.X * zoom);
                Canvas.SetTop(rectangle, pageWords[index].Bounds.Y * zoom);
                TextCanvas.Children.Add(rectangle);
            }
        // The addition being edited inline is left out, since the editor shows it in its place.
        foreach (var addition in workspace.Additions.Where(a => a.Page == pageIndex && a.Id != inlineOriginal?.Id))
            TextCanvas.Children.Add(CreateAdditionBox(addition));
        DrawEraserSelection();
        DrawTableSelection();
        DrawRotationHandle();
        if (inlineEditor is not null)
        {
            if (!TextCanvas.Children.Contains(inlineEditor)) TextCanvas.Children.Add(inlineEditor);
            UpdateInlineEditor();
        }
        // Other pages' preview overlays are redrawn as well.
        foreach (var pair in previews)
            DrawPreviewAdditions(pair.Key, pair.Value.Overlay);
    }
}
