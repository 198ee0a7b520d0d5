/*
 * Keeps rendering work near the visible pages, lets the user drag the document around, and
 * maintains the quick-tool toolbar and the recent-files menu. A stored PrefetchRequest is drained
 * by PrefetchPagesAsync, which renders small previews through EnsurePagePreviewAsync and full
 * bitmaps through PageBitmapCoreAsync. It compares the request's Epoch with viewEpoch after every
 * await, so a zoom, document or structure change stops stale work. Small previews live in
 * pageFallbacks, an LRU cache bounded by count and total pixels. Panning records the press point
 * and scroll offsets in BeginPanCore, scrolls by the drag delta in MovePan, and ends in EndPan on
 * release, lost capture or a button no longer held.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Path = System.IO.Path;
using System.Threading;
using System.Threading.Tasks;
namespace Melbera.Reader;

public partial class MainWindow
{
    /// <summary>
    /// Drains pendingPagePrefetch one request at a time, so a request stored while a pass is
    /// awaiting replaces any earlier unhandled one and is picked up by the next loop check;
    /// pagePrefetchRunning stays true until the loop exits, even on an exception.
    /// </summary>
    private async Task PrefetchPagesAsync()
    {
        pagePrefetchRunning = true;
        try
        {
            while (pendingPagePrefetch is { } request)
            {
                // Emptying the slot before the first await means only requests stored after this
                // point keep the loop going.
                pendingPagePrefetch = null;
                // Each pass has its own source, published in pagePrefetchCancellation and disposed
                // when the iteration ends.
                using var cancellation = new CancellationTokenSource();
                pagePrefetchCancellation = cancellation;
                var token = cancellation.Token;
                try
                {
                    // A cancellation during the 140 ms delay throws and ends the pass through the
                    // catch below; the pass then waits until the dispatcher reaches
                    // ApplicationIdle priority.
                    await Task.Delay(140, token);
                    await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                    // Waits in 25 ms steps while detailRunning holds, and leaves early once
                    // IsPrefetchCurrent(request, token) turns false. The check below then
                    // skips a request that is no longer current.
                    while (IsPrefetchCurrent(request, token) && detailRunning)
                        await Task.Delay(25, token);
                    // continue returns to the while condition, which takes any newer request
                    // instead.
                    if (!IsPrefetchCurrent(request, token))
                        continue;

                    // The leading edge is the side being scrolled toward; for example FirstVisible
                    // 4, LastVisible 6 and Direction 1 give leading 6, trailing 4, forward 7..12
                    // and backward 3, 2.
                    var leading = request.Direction > 0 ? request.LastVisible : request.FirstVisible;
                    var trailing = request.Direction > 0 ? request.FirstVisible : request.LastVisible;
                    var forward = Enumerable.Range(1, 6).Select(offset => leading + offset).ToArray();
                    var backward = Enumerable.Range(1, 2).Select(offset => trailing - offset).ToArray();
                    // First phase: the nearest three forward pages and one backward page, clipped
                    // to 0..PageCount-1; in the example with PageCount 8 this leaves pages 7 and
                    // 3.
                    var pages = forward.Take(3).Concat(backward.Take(1))
                        .Where(page => page >= 0 && page < workspace.PageCount).ToArray();
                    // Pages whose full bitmap was rendered in this pass, handed to
                    // MakeRoomForPrefetch for each later page.
                    var retained = new HashSet<int>();
                    foreach (var page in pages)
                    {
                        if (!IsPrefetchCurrent(request, token))
                            break;
                        // Every await can resume after the view changed, so currency is checked
                        // again before and after it.
                        await EnsurePagePreviewAsync(page, request.Epoch, token);
                        if (!IsPrefetchCurrent(request, token))
                            break;
                        // A full bitmap is rendered only when MakeRoomForPrefetch agrees for the
                        // page's display pixels at the request's zoom; the page counts as retained
                        // only if pageBitmaps holds it afterward, and the cache is trimmed after
                        // each one.
                        if (MakeRoomForPrefetch(page, PageDisplayPixels(page, request.Zoom), retained))
                        {
                            await PageBitmapCoreAsync(page, request.Epoch, token);
                            if (pageBitmaps.ContainsKey(page))
                                retained.Add(page);
                            TrimPageCache();
                        }
                    }

                    // Second phase: small previews for all six forward and two backward pages in
                    // range; pages already cached return at once from pageFallbacks.
                    foreach (var page in forward.Concat(backward).Where(page => page >= 0 && page < workspace.PageCount))
                    {
                        if (!IsPrefetchCurrent(request, token))
                            break;
                        await EnsurePagePreviewAsync(page, request.Epoch, token);
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Leaves the field alone if it has since been pointed at another source.
                    if (ReferenceEquals(pagePrefetchCancellation, cancellation))
                        pagePrefetchCancellation = null;
                }
            }
        }
        finally
        {
            // Reset in a finally so a throw from the loop still clears the flag.
            pagePrefetchRunning = false;
        }
    }

    /// <summary>
    /// True while the request still belongs to the current view: not cancelled, and no zoom,
    /// document or structure change has bumped viewEpoch since it was made.
    /// </summary>
    private bool IsPrefetchCurrent(PrefetchRequest request, CancellationToken token) =>
        !token.IsCancellationRequested && !navigationDisposed && request.Epoch == viewEpoch;

    /// <summary>
    /// Returns the source unchanged when its longer side is at most 960 pixels; otherwise scales it
    /// so that side becomes 960, e.g. 1920x1200 gives scale 0.5 and 960x600, and copies the result
    /// into a frozen WriteableBitmap.
    /// </summary>
    private static BitmapSource SmallPageFrame(BitmapSource source)
    {
        if (Math.Max(source.PixelWidth, source.PixelHeight) <= 960)
            return source;
        var scale = 960d / Math.Max(source.PixelWidth, source.PixelHeight);
        var reduced = new TransformedBitmap(source, new ScaleTransform(scale, scale));
        reduced.Freeze();
        var buffered = new WriteableBitmap(reduced);
        buffered.Freeze();
        return buffered;
    }

    /// <summary>
    /// Looks up a page image in order: full bitmap, cached fallback (which moves to the LRU tail),
    /// the main image if its Tag is this page, then the page's preview image, else null.
    /// </summary>
    private BitmapSource? CachedPageFrame(int page)
    {
        if (pageBitmaps.TryGetValue(page, out var bitmap))
            return bitmap;
        if (pageFallbacks.TryGetValue(page, out var fallback))
        {
            fallbackLru.Remove(page);
            fallbackLru.AddLast(page);
            return fallback;
        }
        return Equals(PageImage.Tag, page) ? PageImage.Source as BitmapSource : previews.TryGetValue(page, out var preview) ? preview.Image.Source as BitmapSource : null;
    }

    /// <summary>
    /// Stores or replaces a fallback, marks it most recent, then evicts while there are more than
    /// 24 entries or their summed pixel count exceeds FallbackPixelBudget.
    /// </summary>
    private void CacheFallback(int page, BitmapSource bitmap)
    {
        pageFallbacks[page] = bitmap;
        fallbackLru.Remove(page);
        fallbackLru.AddLast(page);
        while (pageFallbacks.Count > 24 ||
            pageFallbacks.Values.Sum(value => (long)value.PixelWidth * value.PixelHeight) > FallbackPixelBudget)
        {
            // Eviction skips the current page and pages that still have a preview; if every entry
            // is protected the oldest goes anyway, and an empty list stops the loop.
            var removable = fallbackLru.First;
            while (removable is not null && (removable.Value == pageIndex || previews.ContainsKey(removable.Value)))
                removable = removable.Next;
            removable ??= fallbackLru.First;
            if (removable is null)
                break;
            pageFallbacks.Remove(removable.Value);
            fallbackLru.Remove(removable);
        }
    }

    /// <summary>
    /// Returns a cached fallback without rendering; otherwise renders at the smaller of MinimumZoom
    /// and 960 divided by longest side times 1.5 times the DPI scale (at least 1), e.g. an 800-unit
    /// side at DPI scale 1.25 gives 960/1500 = 0.64.
    /// </summary>
    private async Task<BitmapSource?> EnsurePagePreviewAsync(
        int page,
        int epoch,
        CancellationToken cancellationToken = default)
    {
        if (pageFallbacks.TryGetValue(page, out var bitmap))
            return bitmap;
        var size = workspace.PageSize(page);
        var zoom = Math.Min(
            MinimumZoom,
            960d / (Math.Max(size.Width, size.Height) * 1.5 * Math.Max(1, VisualTreeHelper.GetDpi(PageImage).DpiScaleX)));
        var rendered = await workspace.RenderAsync(page, zoom, cancellationToken);
        // A render that finishes after disposal or a view change is neither cached nor returned.
        if (navigationDisposed || epoch != viewEpoch)
            return null;
        CacheFallback(page, rendered);
        return rendered;
    }

    /// <summary>
    /// Null is ignored; the main image is set only for the current page, and its Tag records the
    /// page so CachedPageFrame can find it; a matching preview also gets the bitmap.
    /// </summary>
    private void ShowPageFrame(int page, BitmapSource? bitmap)
    {
        if (bitmap is null)
            return;
        if (page == pageIndex)
        {
            PageImage.Source = bitmap;
            PageImage.Tag = page;
        }
        if (previews.TryGetValue(page, out var preview))
            preview.Image.Source = bitmap;
    }

    /// <summary>
    /// Builds a message that is collapsed by default and shown by a DataTrigger only while the
    /// given image's Source is null; the caller places it.
    /// </summary>
    private static TextBlock PageLoadingIndicator(Image image)
    {
        var indicator = new TextBlock
        {
            Text = "Caricamento pagina…",
            Foreground = System.Windows.Media.Brushes.SlateGray,
            FontSize = 12,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed));
        var trigger = new DataTrigger
        {
            Binding = new Binding("Source") { Source = image },
            Value = null
        };
        trigger.Setters.Add(new Setter(VisibilityProperty, Visibility.Visible));
        style.Triggers.Add(trigger);
        indicator.Style = style;
        return indicator;
    }

    /// <summary>
    /// Awaiting previous first keeps word loads in order; page, generation and selectMode are
    /// checked both before and after LoadWordsAsync because either await may finish after the view
    /// moved on.
    /// </summary>
    private async Task LoadVisibleWordsAsync(Task previous, int page, int generation)
    {
        await previous;
        if (navigationDisposed || page != pageIndex || generation != pageContentEpoch || !selectMode)
            return;
        await LoadWordsAsync();
        if (!navigationDisposed && page == pageIndex && generation == pageContentEpoch && selectMode)
        {
            DrawAdditions();
            UpdateControls();
        }
    }

    /// <summary>
    /// Index 1 inserts before the current page, 2 at the end, anything else after it; with
    /// pageIndex 3 and 10 pages that is 3, 10 or 4.
    /// </summary>
    private int InsertionPosition => InsertPosition.SelectedIndex switch
    {
        1 => pageIndex,
        2 => workspace.PageCount,
        _ => pageIndex + 1
    };

    /// <summary>
    /// Needs at least one page, as Math.Clamp throws when PageCount-1 is below 0; selection, search
    /// and page views are reset before the awaited render, and scrolling to the target happens only
    /// after it.
    /// </summary>
    private async Task RefreshStructureAsync(int target)
    {
        pageIndex = Math.Clamp(target, 0, workspace.PageCount - 1);
        selectedId = null;
        ClearTextSelection();
        InvalidateSearch();
        ResetPageStrip();
        ResetThumbnails();
        await RenderAsync();
        DocumentScroll.ScrollToVerticalOffset(PageScrollTop(pageIndex));
        AfterEdit();
    }

    /// <summary>
    /// The count must parse to 1..100, and the insertion position is read before RunAsync starts.
    /// </summary>
    private async void AddBlankPages_Click(object sender, RoutedEventArgs e)
    {
        if (busy || !workspace.CanEditPages || !CommitInlineText())
            return;
        if (!int.TryParse(BlankPageCount.Text, out var count) || count is < 1 or > 100)
        {
            StatusLabel.Text = "Inserisci un numero da 1 a 100 pagine vuote.";
            return;
        }
        var position = InsertionPosition;
        await RunAsync(async () =>
        {
            await SuspendScrollAsync();
            await workspace.InsertBlankPagesAsync(position, count, pageIndex);
            await RefreshStructureAsync(position);
        });
    }

    /// <summary>
    /// The source PDF is opened here only to learn its page count for the range dialog and is
    /// disposed when the lambda ends.
    /// </summary>
    private async void ImportPages_Click(object sender, RoutedEventArgs e)
    {
        if (busy || !workspace.CanEditPages || !CommitInlineText())
            return;
        var file = new OpenFileDialog { Filter = "Documenti PDF (*.pdf)|*.pdf", Title = "Aggiungi pagine da un altro PDF" };
        if (file.ShowDialog(this) != true)
            return;
        var position = InsertionPosition;
        await RunAsync(async () =>
        {
            await SuspendScrollAsync();
            using var source = await PdfRasterDocument.OpenAsync(await File.ReadAllBytesAsync(file.FileName));
            var dialog = new PageRangeDialog("Pagine da importare", source.PageCount, "", "Aggiungi") { Owner = this };
            // The cursor override is cleared while the range dialog is open and set back to Wait
            // only if the import goes ahead; cancelling leaves the structure untouched.
            Mouse.OverrideCursor = null;
            if (dialog.ShowDialog() != true)
                return;
            Mouse.OverrideCursor = Cursors.Wait;
            await workspace.ImportPagesAsync(file.FileName, dialog.Range, position);
            await RefreshStructureAsync(position);
        });
    }

    /// <summary>
    /// The dialog starts at the current page in 1-based form; a range covering every page, e.g. all
    /// five of five, is refused before the confirmation box.
    /// </summary>
    private async void DeletePages_Click(object sender, RoutedEventArgs e)
    {
        if (busy || !workspace.CanEditPages || !CommitInlineText())
            return;
        var dialog = new PageRangeDialog("Elimina pagine dal documento", workspace.PageCount, (pageIndex + 1).ToString(), "Elimina") { Owner = this };
        if (dialog.ShowDialog() != true)
            return;
        var removed = PageRanges.Parse(dialog.Range, workspace.PageCount);
        if (removed.Length == workspace.PageCount)
        {
            StatusLabel.Text = "Il documento deve conservare almeno una pagina.";
            return;
        }
        if (MessageBox.Show(this, $"Eliminare {removed.Length} pagine dal documento? Puoi annullare l’operazione prima di chiudere.", "Elimina pagine", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        await RunAsync(() => DeletePagesAsync(removed));
    }

    private bool HandMode => lastTool == DocumentTool.Pan;

    /// <summary>
    /// Toggles: in hand mode it returns to reading, otherwise it ends drags, eraser, table and text
    /// modes and clears pending stamp, coded text and selection before choosing Pan.
    /// </summary>
    private void HandMode_Click(object sender, RoutedEventArgs e)
    {
        if (busy || workspace.PageCount == 0 || !CommitInlineText()) return;
        if (HandMode) ReadingMode_Click(sender, e);
        else
        {
            CancelDrag(); StopEraser(); StopTable(); textMode = selectMode = false;
            pendingStamp = null; pendingCodedText = null; selectedId = null;
            RememberTool(DocumentTool.Pan); ClearTextSelection(); DrawAdditions(); UpdateControls();
            StatusLabel.Text = "Mano attiva · Trascina il documento per spostarlo · H o Esc per tornare alla lettura";
        }
    }

    /// <summary>
    /// Cursor priority is closed hand while panning, open hand in hand mode, cross for eraser,
    /// table, stamp or text, I-beam for selection, else arrow; ForceCursor is set only during a pan
    /// so the closed hand shows over child elements.
    /// </summary>
    private void SetDocumentCursor()
    {
        var cursor = panStart is not null ? HandCursors.Closed : HandMode ? HandCursors.Open :
            eraserMode || tableMode || pendingStamp is not null || textMode ? Cursors.Cross :
            selectMode ? Cursors.IBeam : Cursors.Arrow;
        TextCanvas.Cursor = cursor;
        DocumentScroll.ForceCursor = panStart is not null;
        if (panStart is not null)
            DocumentScroll.Cursor = cursor;
        else
            DocumentScroll.ClearValue(FrameworkElement.CursorProperty);
        foreach (var preview in previews.Values)
            preview.Overlay.Cursor = cursor;
    }

    private void BeginPan(Point point)
    {
        BeginPanCore(point, MouseButton.Left);
    }

    /// <summary>
    /// The middle button pans in any tool, the left only in hand mode; the start point and scroll
    /// offsets recorded here are what MovePan measures from.
    /// </summary>
    private void BeginPanCore(Point point, MouseButton button)
    {
        if ((!HandMode && button != MouseButton.Middle) || busy || workspace.PageCount == 0)
            return;
        if (button == MouseButton.Left)
            TextCanvas.Focus();
        panButton = button;
        panStart = point;
        panOffset = new Point(DocumentScroll.HorizontalOffset, DocumentScroll.VerticalOffset);
        SetDocumentCursor();
    }

    /// <summary>
    /// Scroll moves opposite to the drag: starting at offset 200 and dragging 50 right gives offset
    /// 150.
    /// </summary>
    private void MovePan(Point point)
    {
        if (panStart is not Point start) return;
        DocumentScroll.ScrollToHorizontalOffset(panOffset.X - (point.X - start.X));
        DocumentScroll.ScrollToVerticalOffset(panOffset.Y - (point.Y - start.Y));
    }

    private void EndPan()
    {
        if (panStart is null) return;
        panStart = null;
        if (DocumentScroll.IsMouseCaptured) DocumentScroll.ReleaseMouseCapture();
        SetDocumentCursor();
    }

    private void Document_PanDown(object sender, MouseButtonEventArgs e)
    {
        // A left or middle press stops wheel zoom even when no pan follows.
        if (e.ChangedButton is MouseButton.Left or MouseButton.Middle)
            StopWheelZoom();
        // The press must come from inside the document viewport and not from a scroll bar.
        if ((e.ChangedButton != MouseButton.Middle && (e.ChangedButton != MouseButton.Left || !HandMode)) ||
            busy || workspace.PageCount == 0 || e.OriginalSource is not DependencyObject source ||
            !IsDocumentViewport(source)) return;
        e.Handled = true;
        // Any drag, selection, eraser or table gesture in progress is cancelled first.
        if (rotationDrag is not null || dragItem is not null || selecting || eraserStart is not null || tableStart is not null) CancelDrag();
        BeginPanCore(e.GetPosition(DocumentScroll), e.ChangedButton);
        // Without mouse capture no move or release would arrive reliably, so a failed capture ends
        // the pan at once.
        if (!DocumentScroll.CaptureMouse())
            EndPan();
    }

    private void Document_PanMove(object sender, MouseEventArgs e)
    {
        if (panStart is null)
            return;
        // Only the button that started the pan is checked; if it is no longer pressed, e.g.
        // released outside the window, the pan ends.
        var heldButton = panButton == MouseButton.Middle ? e.MiddleButton : e.LeftButton;
        e.Handled = true;
        if (heldButton != MouseButtonState.Pressed)
            EndPan();
        else
            MovePan(e.GetPosition(DocumentScroll));
    }

    private void Document_PanUp(object sender, MouseButtonEventArgs e)
    {
        // A release of some other button leaves the pan running.
        if (e.ChangedButton == panButton && panStart is not null)
        {
            e.Handled = true;
            EndPan();
        }
    }

    private void Document_PanLostCapture(object sender, MouseEventArgs e)
    {
        // Lost-capture events bubbling from children are ignored; only the scroll viewer's own
        // loss ends the pan.
        if (ReferenceEquals(e.OriginalSource, DocumentScroll))
            EndPan();
    }

    /// <summary>
    /// Walks up from the source, using the visual parent for visuals (falling back to the logical
    /// one) and the logical parent otherwise; a scroll bar on the way means false.
    /// </summary>
    private bool IsDocumentViewport(DependencyObject source)
    {
        while (source is not null)
        {
            if (source is ScrollBar) return false;
            if (source == DocumentScroll) return true;
            source = source is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(source) ?? LogicalTreeHelper.GetParent(source)
                : LogicalTreeHelper.GetParent(source);
        }
        return false;
    }

    private Control[] QuickToolButtons => [SelectToolbarButton, TextToolbarButton, EraserToolbarButton, CodedTextToolbarButton, StampToolbarButton, SignatureToolbarButton, TableToolbarButton];

    /// <summary>
    /// Opens or closes the overflow menu beside its button, ignored while busy.
    /// </summary>
    private void QuickToolsMenu_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        QuickToolsMenu.PlacementTarget = QuickToolsButton;
        QuickToolsMenu.IsOpen = !QuickToolsMenu.IsOpen;
    }

    private void QuickToolsMenu_Closed(object sender, RoutedEventArgs e) => UpdateQuickTools();

    /// <summary>
    /// Clicking the active section returns to reading; otherwise the ComboBoxItem whose Tag matches
    /// is selected, and First requires such an item to exist.
    /// </summary>
    private void QuickTool_Click(object sender, RoutedEventArgs e)
    {
        if (busy || workspace.PageCount == 0 || sender is not Control { Tag: string section }) return;
        if (displayedToolSection?.Name == section)
            ReadingMode_Click(sender, e);
        else
            ToolChoice.SelectedItem = ToolChoice.Items.OfType<ComboBoxItem>().First(item => Equals(item.Tag, section));
        QuickToolsMenu.IsOpen = false;
    }

    /// <summary>
    /// Most toolbar buttons copy the enabled state of their matching mode button; coded text, stamp
    /// and signature depend only on pages, not busy and no restriction.
    /// </summary>
    private void UpdateQuickTools()
    {
        var ready = workspace.PageCount > 0 && !busy && restriction is null;
        SelectToolbarButton.IsEnabled = SelectModeButton.IsEnabled;
        TextToolbarButton.IsEnabled = TextModeButton.IsEnabled;
        EraserToolbarButton.IsEnabled = EraserModeButton.IsEnabled;
        CodedTextToolbarButton.IsEnabled = StampToolbarButton.IsEnabled = SignatureToolbarButton.IsEnabled = ready;
        TableToolbarButton.IsEnabled = TableModeButton.IsEnabled;
        foreach (var button in QuickToolButtons)
        {
            var active = Equals(button.Tag, displayedToolSection?.Name);
            button.Background = active ? (Brush)FindResource("Accent") : System.Windows.Media.Brushes.Transparent;
            if (button is MenuItem overflow)
            {
                overflow.Foreground = (Brush)FindResource(active ? "Accent" : "Fluent.Text");
                overflow.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
            }
            AutomationProperties.SetItemStatus(button, active ? "Attivo" : "Non attivo");
        }
        // The overflow button is highlighted when the active tool is one of the MenuItem entries,
        // and its tooltip and automation status name it.
        var additionalActive = QuickToolButtons.OfType<MenuItem>().FirstOrDefault(item => Equals(item.Tag, displayedToolSection?.Name));
        QuickToolsButton.Background = additionalActive is null ? System.Windows.Media.Brushes.Transparent : (Brush)FindResource("Accent");
        QuickToolsButton.ToolTip = additionalActive is null ? "Altri strumenti" : $"Altri strumenti · {additionalActive.Header} attivo";
        AutomationProperties.SetItemStatus(QuickToolsButton, additionalActive is null ? "Nessun altro strumento attivo" : $"{additionalActive.Header} attivo");
    }

    /// <summary>
    /// Thresholds on toolbar width: at 1000 the brand caption is hidden, the title stays visible
    /// and the search panel is 260 wide.
    /// </summary>
    private void ToolbarHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (BrandCaption is null || SearchPanel is null || e.NewSize.Width <= 0) return;
        BrandCaption.Visibility = e.NewSize.Width >= 1120 ? Visibility.Visible : Visibility.Collapsed;
        DocumentTitle.Visibility = e.NewSize.Width >= 930 ? Visibility.Visible : Visibility.Collapsed;
        SearchPanel.Width = e.NewSize.Width >= 1180 ? 300 : 260;
    }

    private void InitializeRecentFiles()
    {
        // Uses the stored list, or only LastFile when the list is null; duplicates are dropped
        // case-insensitively and adding stops at RecentFileLimit, without saving.
        foreach (var path in (IEnumerable<string>?)startupState.RecentFiles ?? [startupState.LastFile])
        {
            var full = RecentPath(path);
            if (full is not null && !recentFiles.Contains(full, StringComparer.OrdinalIgnoreCase)
                && recentFiles.Count < RecentFileLimit)
                recentFiles.Add(full);
        }
        RefreshRecentFiles();
    }

    /// <summary>
    /// The full path of a stored or opened file (portable paths are relative to the program
    /// folder), or null for an empty or invalid one.
    /// </summary>
    private static string? RecentPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try { return Path.GetFullPath(ApplicationStorage.Current.RestorePath(path)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    /// <summary>
    /// Moves the file to the front, removing any case-insensitive duplicate, trims the tail to
    /// RecentFileLimit, then rebuilds the menu and saves.
    /// </summary>
    private void RememberRecentFile(string path)
    {
        var full = RecentPath(path);
        if (full is null) return;
        recentFiles.RemoveAll(value => string.Equals(value, full, StringComparison.OrdinalIgnoreCase));
        recentFiles.Insert(0, full);
        if (recentFiles.Count > RecentFileLimit) recentFiles.RemoveRange(RecentFileLimit, recentFiles.Count - RecentFileLimit);
        RefreshRecentFiles();
        PersistRecentFiles();
    }

    private void PersistRecentFiles()
    {
        // A read-only or unavailable local application data directory should
        // not interrupt an otherwise successful document action.
        try { SaveClientState(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusLabel.Text = "File recenti non salvati · " + ex.Message;
        }
    }

    /// <summary>
    /// Rebuilds the menu from scratch; a disabled placeholder appears when the list is empty, each
    /// item opens the path it captured unless busy, and the clear entry is disabled on an empty
    /// list.
    /// </summary>
    private void RefreshRecentFiles()
    {
        RecentFilesMenuItem.Items.Clear();
        if (recentFiles.Count == 0) RecentFilesMenuItem.Items.Add(new MenuItem { Header = "Nessun file recente", IsEnabled = false });
        foreach (var path in recentFiles)
        {
            var item = new MenuItem
            {
                Header = new TextBlock { Text = Path.GetFileName(path), MaxWidth = 420, TextTrimming = TextTrimming.CharacterEllipsis },
                ToolTip = path, Tag = path
            };
            item.Click += async (_, _) => { if (!busy) await OpenPathAsync(path); };
            RecentFilesMenuItem.Items.Add(item);
        }
        RecentFilesMenuItem.Items.Add(new Separator());
        var clear = new MenuItem { Header = "Svuota elenco", IsEnabled = recentFiles.Count > 0 };
        clear.Click += (_, _) => { recentFiles.Clear(); RefreshRecentFiles(); PersistRecentFiles(); };
        RecentFilesMenuItem.Items.Add(clear);
    }

    /// <summary>
    /// Negative degrees rotate left; the RotateAllPages check box decides whether all pages turn.
    /// </summary>
    private async void RotateLeft_Click(object sender, RoutedEventArgs e) => await RotateAsync(-90, RotateAllPages.IsChecked == true);
    private async void RotateRight_Click(object sender, RoutedEventArgs e) => await RotateAsync(90, RotateAllPages.IsChecked == true);
}
