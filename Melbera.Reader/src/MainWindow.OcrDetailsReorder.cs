/*
 * Runs text recognition from the dialog or the sidebar controls, overlays a sharper rendering of
 * the visible part of a zoomed page, lets thumbnails be dragged to reorder pages, and queues page
 * prefetch against a bounded bitmap cache. Shared flags such as busy, navigationDisposed,
 * zoomingWithWheel and scrollSuspended gate the entry points. Requests are stamped with viewEpoch
 * and the workspace's StructureRevision, so results that arrive after a page move or view change
 * are dropped. OCR state lives in ocrCancellation and ocrProgress, which UpdateOcrControls reads
 * to show or hide the cancel controls. Detail rendering and prefetch start a new background loop
 * only when none is running, and keep just the newest pending request.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;

namespace Melbera.Reader;

public partial class MainWindow
{
    /// <summary>
    /// Returns without a dialog when one is already open, the document is empty or blocks copying,
    /// a restriction is active, or pending inline text cannot be committed. The dialog is seeded
    /// from the sidebar controls and, on confirm, writes its choices back into them, because
    /// StartOcrAsync reads only those controls.
    /// </summary>
    async Task OpenOcrDialogAsync()
    {
        if (ocrDialogOpen || busy || workspace.PageCount == 0 ||
            !workspace.AllowsContentCopy || restriction is not null ||
            !CommitInlineText()) return;
        // Cleared in the finally, so a cancelled dialog or an exception cannot leave later calls
        // blocked by this guard.
        ocrDialogOpen = true;
        try
        {
            ApplicationMenu.IsOpen = DocumentToolsMenu.IsOpen = false;
            var dialog = new OcrDialog(pageIndex, workspace.PageCount,
                OcrLanguageInput.SelectedIndex, OcrAllPages.IsChecked == true,
                OcrIncludeText.IsChecked == true, OcrPageRangeInput.Text)
            { Owner = this };
            if (dialog.ShowDialog() != true) return;
            OcrLanguageInput.SelectedIndex = dialog.LanguageIndex;
            OcrAllPages.IsChecked = dialog.AllPages;
            OcrIncludeText.IsChecked = dialog.IncludeText;
            OcrPageRangeInput.Text = dialog.PageRange;
        }
        finally { ocrDialogOpen = false; }
        // Reached only when the dialog was confirmed, since a cancel returns inside the try, and
        // it runs after the guard flag is already reset.
        await StartOcrAsync();
    }

    void DismissOcrHint_Click(object sender, RoutedEventArgs e)
    {
        ocrHintDismissed = true;
        UpdateOcrControls();
    }

    void OcrScope_Changed(object sender, RoutedEventArgs e) => UpdateOcrControls();

    /// <summary>
    /// Does nothing before the window is initialized, then derives every OCR control's enabled and
    /// visible state from busy, the document state and the two OCR fields.
    /// </summary>
    void UpdateOcrControls()
    {
        if (!IsInitialized) return;
        var documentReady = workspace.PageCount > 0 && workspace.AllowsContentCopy && restriction is null;
        OcrStartButton.IsEnabled = OcrMenuItem.IsEnabled = !busy && documentReady;
        OcrLanguageInput.IsEnabled = OcrAllPages.IsEnabled = OcrIncludeText.IsEnabled = !busy;
        // The range box is editable only when All pages is unchecked, matching StartOcrAsync,
        // which ignores the range text in that case.
        OcrPageRangeInput.IsEnabled = !busy && OcrAllPages.IsChecked != true;
        // ocrCancellation is non-null only between its assignment and the finally in
        // StartOcrAsync, so it serves as the "OCR running" test that swaps the status panel for
        // StatusLabel.
        OcrCancelButton.Visibility = ocrCancellation is null ? Visibility.Collapsed : Visibility.Visible;
        // Cancel stays disabled until progress exists and after a cancel has been requested, so a
        // second click is not possible.
        OcrCancelButton.IsEnabled = ocrCancellation is not null && ocrProgress is not null && !ocrCancellation.IsCancellationRequested;
        OcrStatusCancelButton.IsEnabled = OcrCancelButton.IsEnabled;
        OcrStatusPanel.Visibility = ocrCancellation is null ? Visibility.Collapsed : Visibility.Visible;
        StatusLabel.Visibility = ocrCancellation is null ? Visibility.Visible : Visibility.Collapsed;
        OcrHint.Visibility = !IsFullScreen && !busy && !ocrHintDismissed && documentReady &&
            workspace.IsScanPage(pageIndex) ? Visibility.Visible : Visibility.Collapsed;
    }

    void OcrCancel_Click(object sender, RoutedEventArgs e)
    {
        // Only signals the token; the running recognition surfaces it as
        // OperationCanceledException, which StartOcrAsync handles. The last progress is then
        // redrawn so the display reflects the request.
        ocrCancellation?.Cancel();
        if (ocrProgress is { } progress) ShowOcrProgress(progress);
        UpdateOcrControls();
    }

    async void StartOcr_Click(object sender, RoutedEventArgs e) => await StartOcrAsync();

    async Task StartOcrAsync()
    {
        if (busy || workspace.PageCount == 0 || !workspace.AllowsContentCopy || restriction is not null || !CommitInlineText()) return;
        int[] indices;
        try
        {
            // With All pages checked, ten pages give indices 0 to 9. A blank range gives only the
            // current page. Otherwise PageRanges.Parse decides, and its ArgumentException is shown
            // with focus returned to the range box.
            indices = OcrAllPages.IsChecked == true ? Enumerable.Range(0, workspace.PageCount).ToArray() :
                string.IsNullOrWhiteSpace(OcrPageRangeInput.Text) ? [pageIndex] :
                PageRanges.Parse(OcrPageRangeInput.Text, workspace.PageCount);
        }
        catch (ArgumentException exception)
        {
            OcrProgressLabel.Text = StatusLabel.Text = exception.Message;
            OcrPageRangeInput.Focus();
            return;
        }
        CancelDrag();
        // The index is clamped, so -1 (no selection) maps to "ita+eng" and an index of 5 maps to
        // "eng".
        var languageCodes = new[] { "ita+eng", "ita", "eng" };
        string language = languageCodes[Math.Clamp(OcrLanguageInput.SelectedIndex, 0, languageCodes.Length - 1)];
        var includeText = OcrIncludeText.IsChecked == true;
        // The finally below clears ocrCancellation before this using disposes the source at the
        // end of the method.
        using var cancellation = new CancellationTokenSource();
        ocrCancellation = cancellation;
        ocrElapsed.Restart();
        // A starting progress of 0 of N makes the status panel appear before the recognizer sends
        // its first callback.
        ShowOcrProgress(new OcrProgress(0, indices.Length, null, "Preparazione OCR…"));
        UpdateOcrControls();
        // Redraws the latest progress once a second, even when the recognizer reports nothing new.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => { if (ocrProgress is { } progress) ShowOcrProgress(progress); };
        timer.Start();
        try
        {
            await RunAsync(async () =>
            {
                await SuspendScrollAsync();
                try
                {
                    var result = await workspace.RecognizeTextAsync(indices, language, includeText,
                        null, cancellation.Token, ShowOcrProgress);
                    // Progress is cleared before applying results, so the cancel buttons are
                    // disabled while the page is rebuilt.
                    ocrProgress = null;
                    UpdateOcrControls();
                    if (result.RecognizedPages == 0)
                    {
                        var parts = new List<string>();
                        if (result.AlreadyRecognizedPages > 0)
                            parts.Add($"OCR già eseguito su {result.AlreadyRecognizedPages} {(result.AlreadyRecognizedPages == 1 ? "pagina" : "pagine")} · Testo precedente conservato");
                        if (result.ExistingTextPages > 0)
                            parts.Add($"Testo già disponibile su {result.ExistingTextPages} {(result.ExistingTextPages == 1 ? "pagina" : "pagine")}");
                        // Pages skipped for neither stated reason count as having no text. For
                        // example, 5 skipped, 2 already recognized and 1 with existing text leave
                        // 2.
                        var noText = result.SkippedPages - result.AlreadyRecognizedPages - result.ExistingTextPages;
                        if (noText > 0) parts.Add($"Nessun testo riconosciuto in {noText} {(noText == 1 ? "pagina" : "pagine")}");
                        // Nothing was recognized, so the page is not re-rendered and the tool
                        // state is left untouched.
                        OcrProgressLabel.Text = StatusLabel.Text = string.Join(" · ", parts) + " · Il documento non è stato modificato";
                        return;
                    }
                    StopEraser();
                    StopTable();
                    textMode = false;
                    pendingStamp = null;
                    pendingCodedText = null;
                    selectedId = null;
                    // The offsets are captured before the resets and re-render, then restored
                    // afterwards so the view stays where the user was.
                    var horizontal = DocumentScroll.HorizontalOffset;
                    var vertical = DocumentScroll.VerticalOffset;
                    ClearTextSelection();
                    ClearTableSelection();
                    InvalidateSearch();
                    ResetPageStrip();
                    ResetThumbnails();
                    selectMode = true;
                    RememberTool(DocumentTool.SelectText);
                    await RenderAsync();
                    DocumentScroll.ScrollToHorizontalOffset(horizontal);
                    DocumentScroll.ScrollToVerticalOffset(vertical);
                    OcrProgressLabel.Text = StatusLabel.Text =
                        $"OCR completato · {result.RecognizedPages} pagine · {result.WordCount} parole · Ctrl+C copia la selezione · Salva per conservarlo · Verifica sempre il testo riconosciuto";
                }
                catch (OperationCanceledException)
                {
                    ocrProgress = null;
                    OcrProgressLabel.Text = StatusLabel.Text = "OCR annullato · Il documento è rimasto invariato";
                }
                catch
                {
                    // Labels the failure and rethrows so RunAsync receives the exception.
                    OcrProgressLabel.Text = "OCR non completato";
                    throw;
                }
            });
        }
        finally
        {
            // Runs on success, cancellation and failure alike, stopping the timers and returning
            // the controls to their idle state.
            timer.Stop();
            ocrElapsed.Stop();
            ocrProgress = null;
            ocrCancellation = null;
            UpdateOcrControls();
        }
    }

    void ClearPageDetails()
    {
        // Drops both the queued request and the record of the shown detail, so Reusable cannot
        // match either one.
        detailRequest = displayedDetail = null;
        PageDetailCanvas.Children.Clear();
    }

    /// <summary>
    /// After a zoom change, rescales the existing detail image from its page-unit bounds instead of
    /// rendering again. It discards the image if the page or the structure revision has changed,
    /// and stamps the current viewEpoch on displayedDetail.
    /// </summary>
    void RepositionPageDetails()
    {
        var request = displayedDetail;
        if (request is null || request.Page != pageIndex || request.Revision != workspace.StructureRevision)
        {
            ClearPageDetails();
            return;
        }
        if (PageDetailCanvas.Children.OfType<Image>().FirstOrDefault() is { } image)
        {
            image.Width = request.Bounds.Width * zoom;
            image.Height = request.Bounds.Height * zoom;
            Canvas.SetLeft(image, request.Bounds.Left * zoom);
            Canvas.SetTop(image, request.Bounds.Top * zoom);
            displayedDetail = request with { Epoch = viewEpoch };
        }
    }

    async Task SuspendPageDetailsAsync()
    {
        // A null request ends the render loop at its next check, and awaiting detailTask waits out
        // any render in flight.
        detailRequest = null;
        await detailTask;
    }

    /// <summary>
    /// Maps the scroll viewer's origin into PageSurface coordinates and divides by zoom to get page
    /// units, clipped to the page. At zoom 2, origin (400,600), width 800 and ViewHeight 1000, this
    /// gives (200,300,400,500) before clipping.
    /// </summary>
    Rect VisibleDetailBounds()
    {
        var origin = DocumentScroll.TranslatePoint(new Point(), PageSurface);
        var size = workspace.PageSize(pageIndex);
        return Rect.Intersect(
            new Rect(origin.X / zoom, origin.Y / zoom,
                Math.Max(1, DocumentScroll.ViewportWidth) / zoom, ViewHeight / zoom),
            new Rect(0, 0, size.Width, size.Height));
    }

    void RequestPageDetails()
    {
        if (busy || zoomingWithWheel || scrollSuspended || navigationDisposed ||
            scrollLayout is null || PageImage.Source is not BitmapSource fullPage ||
            workspace.PageCount == 0)
            return;
        var size = workspace.PageSize(pageIndex);
        // Target pixels per page unit. At zoom 1 and a DPI scale of 1, a 600-unit-wide page needs
        // about 900 pixels, so a 898-pixel full bitmap already suffices with the 2-pixel
        // tolerance.
        var density = zoom * VisualTreeHelper.GetDpi(PageImage).DpiScaleX * 1.5;
        if (fullPage.PixelWidth >= size.Width * density - 2 && fullPage.PixelHeight >= size.Height * density - 2)
        {
            ClearPageDetails();
            return;
        }
        var visible = VisibleDetailBounds();
        if (visible.IsEmpty) return;
        // Skips when Reusable accepts the shown detail, or the queued one while the loop is
        // running.
        if (Reusable(displayedDetail, density, visible) || detailRunning && Reusable(detailRequest, density, visible))
            return;

        // 96 screen pixels converted to page units, 48 at zoom 2, are added on each side so small
        // scrolls stay inside the rendered region.
        var margin = 96 / zoom;
        var bounds = visible;
        bounds.Inflate(margin, margin);
        bounds.Intersect(new Rect(0, 0, size.Width, size.Height));
        detailRequest = new DetailRequest(pageIndex, viewEpoch, workspace.StructureRevision, zoom, bounds, density);
        // Only one loop runs; a newer request overwrites detailRequest and is picked up by the
        // loop already running.
        if (!detailRunning) detailTask = RenderPageDetailsAsync();
    }

    async Task RenderPageDetailsAsync()
    {
        detailRunning = true;
        try
        {
            while (detailRequest is not null && !busy && !zoomingWithWheel && !scrollSuspended &&
                   !navigationDisposed)
            {
                // The delay lets a burst of requests collapse, so only the latest one present
                // after the wait is rendered.
                await Task.Delay(65);
                if (busy || zoomingWithWheel || scrollSuspended || navigationDisposed) break;
                var request = detailRequest;
                if (request is null) break;
                detailRequest = null;
                var image = await workspace.RenderRegionAsync(request.Page, request.Bounds, request.Density);
                // State may have changed during the render. Stale results are dropped and the loop
                // continues, in case a newer request is waiting.
                if (busy || zoomingWithWheel || navigationDisposed || request.Epoch != viewEpoch ||
                    request.Page != pageIndex || request.Revision != workspace.StructureRevision) continue;
                var visible = VisibleDetailBounds();
                // Also drops the image when the view has scrolled past the region that was
                // rendered.
                if (visible.IsEmpty || !request.Bounds.Contains(visible)) continue;
                var detail = new Image
                {
                    Source = image,
                    Width = request.Bounds.Width * zoom,
                    Height = request.Bounds.Height * zoom,
                    Stretch = Stretch.Fill
                };
                Canvas.SetLeft(detail, request.Bounds.Left * zoom);
                Canvas.SetTop(detail, request.Bounds.Top * zoom);
                // The canvas holds at most one detail image, which RepositionPageDetails relies on
                // when it takes the first Image.
                PageDetailCanvas.Children.Clear();
                PageDetailCanvas.Children.Add(detail);
                displayedDetail = request;
            }
        }
        catch (Exception exception)
        {
            // Errors end the loop. They are shown only when the window is still live and not busy,
            // since otherwise the message would be misleading.
            if (!navigationDisposed && !busy)
                StatusLabel.Text = "Anteprima disponibile · Dettaglio non disponibile: " + exception.Message;
        }
        finally { detailRunning = false; }
    }

    #region Ordinamento pagine nella prevista

    ListBoxItem? ThumbnailAt(Point point) =>
        ItemsControl.ContainerFromElement(ThumbnailList,
            ThumbnailList.InputHitTest(point) as DependencyObject) as ListBoxItem;

    /// <summary>
    /// A press only records a candidate page and start point. Moving past the drag threshold starts
    /// a reorder, while releasing without moving navigates.
    /// </summary>
    void Thumbnail_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        thumbnailDragCandidate = null;
        if (busy || navigationDisposed || !workspace.CanEditPages) return;
        var point = e.GetPosition(ThumbnailList);
        if (ThumbnailAt(point)?.DataContext is ThumbnailItem item)
        {
            thumbnailDragCandidate = item.Page;
            thumbnailDragStart = point;
        }
    }

    void Thumbnail_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (thumbnailDragCandidate is not { } source || thumbnailDragging ||
            busy || e.LeftButton != MouseButtonState.Pressed) return;
        var point = e.GetPosition(ThumbnailList);
        // The drag starts only once the pointer passes the system threshold on at least one axis.
        if (Math.Abs(point.X - thumbnailDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(point.Y - thumbnailDragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        if (!CommitInlineText())
        {
            thumbnailDragCandidate = null;
            SyncThumbnailSelection();
            return;
        }
        e.Handled = true;
        thumbnailDragging = true;
        thumbnailDragCandidate = null;
        // Stamping the owner and the structure revision lets ReadPageDrag reject data from another
        // owner or from before a page change.
        var drag = new PageDrag(pageDragOwner, source, workspace.StructureRevision);
        var data = new DataObject();
        data.SetData(PageDragFormat, drag, false);
        // DoDragDrop returns only when the drag ends, so the finally resets drag state whether the
        // drop happened or not.
        try { DragDrop.DoDragDrop(ThumbnailList, data, DragDropEffects.Move); }
        catch (Exception exception) { ShowError(exception); }
        finally
        {
            thumbnailDragging = false;
            ClearThumbnailDrop();
            SyncThumbnailSelection();
        }
    }

    /// <summary>
    /// A release with a candidate and no drag is a plain click, which navigates to that page.
    /// </summary>
    async void Thumbnail_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (thumbnailDragCandidate is not { } destination || thumbnailDragging) return;
        thumbnailDragCandidate = null;
        if (!busy) await GoToAsync(destination);
        SyncThumbnailSelection();
        BringThumbnailIntoView(pageIndex);
    }

    void Thumbnail_LostCapture(object sender, MouseEventArgs e)
    {
        // Drops the candidate when capture is lost with the button already up, so a later move
        // cannot start a stale drag.
        if (!thumbnailDragging && Mouse.LeftButton != MouseButtonState.Pressed)
        {
            thumbnailDragCandidate = null;
            SyncThumbnailSelection();
        }
    }

    /// <summary>
    /// Returns null for foreign, stale or out-of-range drags, and for any exception thrown while
    /// reading the data.
    /// </summary>
    PageDrag? ReadPageDrag(IDataObject data)
    {
        try
        {
            if (data.GetData(PageDragFormat, false) is PageDrag drag && drag.Owner == pageDragOwner &&
                drag.Revision == workspace.StructureRevision && drag.Page >= 0 && drag.Page < workspace.PageCount)
                return drag;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Returns an insertion slot from 0 to PageCount. The right 18 pixels are ignored. Over page
    /// 3's lower half the slot is 4 and the line sits at that item's bottom edge. Below the last
    /// item, when the offset plus viewport reaches PageCount, the slot appends at the end.
    /// </summary>
    int? ThumbnailDropSlot(Point point, out double lineY)
    {
        lineY = 0;
        if (point.X < 0 || point.X > ThumbnailList.ActualWidth - 18 ||
            point.Y < 0 || point.Y > ThumbnailList.ActualHeight) return null;
        var container = ThumbnailAt(point);
        if (container?.DataContext is ThumbnailItem item)
        {
            var local = ThumbnailList.TranslatePoint(point, container);
            var below = local.Y >= container.ActualHeight / 2;
            lineY = container.TranslatePoint(new Point(0, below ? container.ActualHeight : 0), ThumbnailList).Y;
            return item.Page + (below ? 1 : 0);
        }
        if (thumbnailScroll is not null && thumbnailScroll.VerticalOffset + thumbnailScroll.ViewportHeight >= workspace.PageCount &&
            ThumbnailList.ItemContainerGenerator.ContainerFromIndex(workspace.PageCount - 1) is FrameworkElement last)
        {
            lineY = last.TranslatePoint(new Point(0, last.ActualHeight), ThumbnailList).Y;
            return workspace.PageCount;
        }
        return null;
    }

    void ShowThumbnailDrop(double y)
    {
        var layer = AdornerLayer.GetAdornerLayer(ThumbnailList);
        if (layer is null) return;
        // The adorner is created once per drag and then only moved.
        if (thumbnailDropAdorner is null)
        {
            thumbnailDropAdorner = new ThumbnailDropAdorner(ThumbnailList) { IsHitTestVisible = false };
            layer.Add(thumbnailDropAdorner);
        }
        thumbnailDropAdorner.Y = y;
        thumbnailDropAdorner.InvalidateVisual();
    }

    void ClearThumbnailDrop()
    {
        // Stopping the auto-scroll timer here ends scrolling whenever the drop indicator is
        // cleared.
        thumbnailDragTimer?.Stop();
        currentPageDrag = null;
        if (thumbnailDropAdorner is not null)
        {
            AdornerLayer.GetAdornerLayer(ThumbnailList)?.Remove(thumbnailDropAdorner);
            thumbnailDropAdorner = null;
        }
    }

    void Thumbnail_DragOver(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(PageDragFormat, false)) return;
        e.Handled = true;
        // Only this program's page format is handled. The effect stays None unless a valid slot is
        // found.
        e.Effects = DragDropEffects.None;
        if (busy || navigationDisposed || !workspace.CanEditPages ||
            ReadPageDrag(e.Data) is not { } drag)
        {
            ClearThumbnailDrop();
            return;
        }
        thumbnailDragPoint = e.GetPosition(ThumbnailList);
        if (ThumbnailDropSlot(thumbnailDragPoint, out var lineY) is null)
        {
            ClearThumbnailDrop();
            return;
        }
        e.Effects = DragDropEffects.Move;
        ShowThumbnailDrop(lineY);
        currentPageDrag = drag;
        if (thumbnailDragTimer is null)
        {
            // Created once and reused. Every 150 ms it scrolls one line when the pointer is within
            // 30 pixels of the top or bottom edge, then recomputes the slot because the list has
            // moved under a still pointer.
            thumbnailDragTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            thumbnailDragTimer.Tick += (_, _) =>
            {
                if (currentPageDrag is null || busy || navigationDisposed)
                {
                    ClearThumbnailDrop();
                    return;
                }
                if (thumbnailDragPoint.Y < 30) thumbnailScroll?.LineUp();
                else if (thumbnailDragPoint.Y > ThumbnailList.ActualHeight - 30) thumbnailScroll?.LineDown();
                if (ThumbnailDropSlot(thumbnailDragPoint, out var nextY) is { })
                    ShowThumbnailDrop(nextY);
            };
        }
        thumbnailDragTimer.Start();
    }

    void Thumbnail_DragLeave(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(PageDragFormat, false)) return;
        e.Handled = true;
        ClearThumbnailDrop();
    }

    async void Thumbnail_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(PageDragFormat, false)) return;
        e.Handled = true;
        e.Effects = DragDropEffects.None;
        // Data and slot are read before clearing, and conditions are checked again because they
        // may have changed during the drag.
        var drag = ReadPageDrag(e.Data);
        var slot = ThumbnailDropSlot(e.GetPosition(ThumbnailList), out _);
        ClearThumbnailDrop();
        thumbnailDragCandidate = null;
        if (drag is null || slot is null || busy || navigationDisposed || !workspace.CanEditPages) return;
        e.Effects = DragDropEffects.Move;
        await MovePageAsync(drag.Page, slot.Value);
    }

    async Task MovePageAsync(int source, int insertionSlot)
    {
        if (busy || navigationDisposed || !workspace.CanEditPages || !CommitInlineText()) return;
        // Inserting at the page's own slot or the one after it leaves the order unchanged, so this
        // only navigates.
        if (source == insertionSlot || insertionSlot == source + 1)
        {
            await GoToAsync(source);
            return;
        }
        await RunAsync(async () =>
        {
            await SuspendScrollAsync();
            // MovePage returns the page's new index, which the status line shows one-based.
            var destination = workspace.MovePage(source, insertionSlot);
            await RefreshStructureAsync(destination);
            StatusLabel.Text = $"Pagina spostata in posizione {destination + 1} · Ctrl+S per salvare · Ctrl+Z per annullare";
        });
    }

    #endregion

    void CancelPagePrefetch()
    {
        pendingPagePrefetch = null;
        // Clearing the pending request stops the loop from starting more work, and cancelling
        // stops work already in progress.
        pagePrefetchCancellation?.Cancel();
    }

    void RequestPagePrefetch()
    {
        if (navigationDisposed || busy || scrolling || scrollPending || scrollSuspended || zoomingWithWheel ||
            scrollLayout is null || workspace.PageCount == 0) return;
        var pages = scrollLayout.VisiblePages(ViewTop, ViewHeight).ToArray();
        if (pages.Length == 0) return;
        // The request covers the range of visible pages. An identical request while the loop runs
        // is ignored; a different one replaces the pending request and cancels current work.
        var request = new PrefetchRequest(viewEpoch, zoom, pagePrefetchDirection,
            pages.Min(), pages.Max());
        if (pendingPagePrefetch == request && pagePrefetchRunning) return;
        pendingPagePrefetch = request;
        pagePrefetchCancellation?.Cancel();
        if (!pagePrefetchRunning) pagePrefetchTask = PrefetchPagesAsync();
    }

    long PageDisplayPixels(int page, double scale)
    {
        var size = workspace.PageSize(page);
        var longest = PdfRasterDocument.DisplayLongestSide(size.Width, size.Height, scale);
        // The short side is derived from the aspect ratio and rounded up. With a 600×800 page and
        // a longest side of 1600, this is 1600 × 1200 = 1,920,000 pixels.
        return longest * (long)Math.Ceiling(longest * Math.Min(size.Width, size.Height) /
            Math.Max(size.Width, size.Height));
    }

    /// <summary>
    /// Distance from the current page, plus 3 for pages behind the prefetch direction. With
    /// pageIndex 10 and direction +1, page 8 scores 5 and page 13 scores 3, so page 8 is evicted
    /// first.
    /// </summary>
    int CachePriority(int page) =>
        Math.Abs(page - pageIndex) + ((page - pageIndex) * pagePrefetchDirection < 0 ? 3 : 0);

    /// <summary>
    /// Returns true at once when the page is already cached, and false when it alone exceeds the
    /// budget. Otherwise it evicts the highest-priority page not in retained until the total plus
    /// the new page fits and fewer than 8 bitmaps remain. It returns false if only retained pages
    /// are left.
    /// </summary>
    bool MakeRoomForPrefetch(int page, long pixels, HashSet<int> retained)
    {
        if (pageBitmaps.ContainsKey(page)) return true;
        if (pixels > FullPagePixelBudget) return false;
        while (pageBitmaps.Sum(pair => (long)pair.Value.PixelWidth * pair.Value.PixelHeight) + pixels > FullPagePixelBudget ||
               pageBitmaps.Count >= 8)
        {
            var evictable = pageBitmaps.Keys.Where(page => !retained.Contains(page))
                .OrderByDescending(CachePriority).ToArray();
            if (evictable.Length == 0) return false;
            pageBitmaps.Remove(evictable[0]);
        }
        return true;
    }
}
