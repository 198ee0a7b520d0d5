/*
 * Manages a vertical strip of PDF pages. The active page is drawn on PageSurface with full
 * editing, and other visible pages get lightweight preview surfaces, all placed by
 * PdfScrollLayout. Rendered rasters are cached per page with small fallback frames and trimmed by
 * count and pixel budget. Epoch counters let late asynchronous results be dropped after a reset,
 * zoom change or navigation. Scroll events feed a single refresh loop that pauses while scrolling
 * is suspended, the window is busy or a Ctrl+wheel zoom is running; that zoom moves smoothly
 * toward its target while keeping the point under the pointer fixed. The file also parses and
 * applies rotation angles for text boxes, stamps and signatures, and formats OCR progress.
 */
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Melbera.Reader;

public partial class MainWindow
{
    /// <summary>
    /// Viewport top in page-strip coordinates: the scroll padding is subtracted and the result is
    /// clamped at 0, so the padding band maps to the first page.
    /// </summary>
    private double ViewTop => Math.Max(0, DocumentScroll.VerticalOffset - DocumentScroll.Padding.Top);
    /// <summary>
    /// Falls back to ActualHeight before the viewport is measured and never returns less than 1, so
    /// visibility queries always get a non-empty range.
    /// </summary>
    private double ViewHeight => Math.Max(1, DocumentScroll.ViewportHeight > 0 ? DocumentScroll.ViewportHeight : DocumentScroll.ActualHeight);
    private Task SuspendScrollAsync() => SuspendScrollCoreAsync(true);

    /// <summary>
    /// Leaves scrollSuspended set; the caller must clear it afterwards, as ActivatePreviewAsync
    /// does in its finally block.
    /// </summary>
    private async Task SuspendScrollCoreAsync(bool waitForAnalysis)
    {
        // A full suspension also ends any wheel zoom and waits for the pending
        // background analysis; a lighter one only stops scrolling and prefetch.
        if (waitForAnalysis)
            StopWheelZoom();
        CancelPagePrefetch();
        // Setting scrollSuspended before awaiting scrollTask makes the running refresh loop fail
        // its while condition. Clearing scrollPending keeps its finally block from queuing another
        // pass.
        scrollSuspended = true;
        scrollPending = false;
        await scrollTask;
        if (waitForAnalysis)
        {
            await pagePrefetchTask;
            await SuspendPageDetailsAsync();
            await linkLoadingTask;
            await visibleWordsTask;
        }
    }

    /// <summary>
    /// Drops all per-page state. Bumping the epochs makes any render, content or link work still in
    /// flight discard its result when it compares epochs. Preview surfaces are removed from the
    /// canvas before the dictionary is cleared, and a null layout forces EnsurePageStrip to rebuild
    /// it.
    /// </summary>
    private void ResetPageStrip()
    {
        ClearTableSelection();
        CancelPagePrefetch();
        viewEpoch++;
        pageContentEpoch++;
        ClearPageDetails();
        linkEpoch++;
        pageLinks.Clear();
        foreach (var preview in previews.Values) DocumentPages.Children.Remove(preview.Surface);
        previews.Clear();
        pageBitmaps.Clear();
        pageFallbacks.Clear();
        fallbackLru.Clear();
        renderingPages.Clear();
        scrollLayout = null;
        PageImage.Source = null;
    }

    private void EnsurePageStrip()
    {
        // The layout is built lazily from every page's size at the current zoom.
        if (scrollLayout is null)
        {
            var sizes = Enumerable.Range(0, workspace.PageCount)
                .Select(i => { var s = workspace.PageSize(i); return new Size(s.Width, s.Height); })
                .ToArray();
            scrollLayout = new PdfScrollLayout(sizes, zoom);
        }
        else if (scrollLayout.Zoom != zoom)
        {
            CancelPagePrefetch();
            // Cached rasters are not redrawn on a zoom change. Any cached page
            // whose display size changed must therefore be retired.
            viewEpoch++;
            detailRequest = null;
            // In-flight renders are forgotten, so the next request starts a render at the new zoom
            // instead of joining an old one. Their results are discarded because viewEpoch moved.
            renderingPages.Clear();
            foreach (var page in pageBitmaps.Keys.ToArray())
            {
                var size = workspace.PageSize(page);
                // A bitmap is kept only if its longest pixel side equals what the new zoom would
                // produce for that page; any other size is removed and re-rendered on demand.
                if (Math.Max(pageBitmaps[page].PixelWidth, pageBitmaps[page].PixelHeight) != PdfRasterDocument.DisplayLongestSide(size.Width, size.Height, zoom))
                    pageBitmaps.Remove(page);
            }
            scrollLayout.SetZoom(zoom);
            RepositionPageDetails();
        }

        // The canvas is resized and every existing surface repositioned even when nothing changed,
        // so callers can use this after any layout-affecting step.
        DocumentPages.Width = scrollLayout.Width;
        DocumentPages.Height = scrollLayout.Height;
        PositionPage(PageSurface, pageIndex);
        foreach (var preview in previews)
            PositionPage(preview.Value.Surface, preview.Key);
    }

    private void PositionPage(FrameworkElement surface, int page)
    {
        // Requires scrollLayout, so EnsurePageStrip must have run first.
        var bounds = scrollLayout!.PageBounds(page);
        surface.Width = bounds.Width;
        surface.Height = bounds.Height;
        Canvas.SetLeft(surface, bounds.X);
        Canvas.SetTop(surface, bounds.Y);
    }

    private Task<BitmapSource?> PageBitmapAsync(int page, int epoch)
        => PageBitmapCoreAsync(page, epoch, CancellationToken.None);

    /// <summary>
    /// Returns the cached bitmap, or joins the one shared render task per page in renderingPages so
    /// that concurrent requests share one render. Null means the view epoch changed or navigation
    /// was disposed while waiting. The first successful render of a page also builds a small
    /// fallback frame on a thread-pool thread.
    /// </summary>
    private async Task<BitmapSource?> PageBitmapCoreAsync(int page, int epoch, CancellationToken cancellationToken)
    {
        if (pageBitmaps.TryGetValue(page, out var cached)) return cached;
        if (!renderingPages.TryGetValue(page, out var task))
            renderingPages[page] = task = workspace.RenderAsync(page, zoom, cancellationToken);
        BitmapSource bitmap;
        try
        {
            bitmap = await task.ConfigureAwait(true);
            if (epoch != viewEpoch || navigationDisposed) return null;
            if (!pageFallbacks.ContainsKey(page))
            {
                var fallback = await Task.Run(() => SmallPageFrame(bitmap)).ConfigureAwait(true);
                // The view may have been re-laid out while the thumbnail was
                // scaled; never retain a frame from an old view epoch.
                if (epoch != viewEpoch || navigationDisposed) return null;
                CacheFallback(page, fallback);
            }
            // The full bitmap is cached only after the fallback step passed its own epoch check.
            pageBitmaps[page] = bitmap;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && epoch == viewEpoch && !navigationDisposed)
        {
            // A shared render task was cancelled by someone else while this page
            // is still wanted. Replace only our own entry and render again.
            if (renderingPages.GetValueOrDefault(page) == task) renderingPages.Remove(page);
            return await PageBitmapCoreAsync(page, epoch, cancellationToken).ConfigureAwait(true);
        }
        catch when (epoch != viewEpoch || navigationDisposed)
        {
            return null;
        }
        finally
        {
            // The identity check matters after a zoom cleared renderingPages: a newer task for the
            // same page must not be removed by an older request finishing.
            if (epoch == viewEpoch && renderingPages.GetValueOrDefault(page) == task) renderingPages.Remove(page);
        }
        return bitmap;
    }

    private async Task RenderActivePageAsync(bool waitForRender = true)
    {
        // Page and epoch are captured up front so that writes after each await can be skipped if
        // the user navigated away.
        var page = pageIndex; var epoch = viewEpoch;
        // Show the best frame already available for this page before the full
        // raster arrives.
        PositionPage(PageSurface, page);
        // The current image is kept only if its Tag says it already shows this page, so a raster
        // from another page is never left on screen.
        PageImage.Source = CachedPageFrame(page) ?? (Equals(PageImage.Tag, page) ? PageImage.Source : null);
        PageImage.Tag = page;
        // The editing restriction is refreshed for the new page before additions are drawn and
        // controls updated.
        restriction = workspace.EditingRestriction(page);
        DrawAdditions();
        UpdateControls();
        // Without a foreground render only the visible words are loaded.
        if (!waitForRender)
        {
            if (selectMode) visibleWordsTask = LoadVisibleWordsAsync(visibleWordsTask, page, pageContentEpoch);
            return;
        }
        // With nothing to show yet, a preview frame is awaited first so the page is not blank
        // while the full raster renders.
        if (PageImage.Source is null) ShowPageFrame(page, await EnsurePagePreviewAsync(page, epoch));
        var image = await PageBitmapAsync(page, epoch);
        if (navigationDisposed) return;
        if (image is not null && page == pageIndex && epoch == viewEpoch) PageImage.Source = image;
        if (selectMode) await LoadWordsAsync();
        // Link loading is started only if the page is still active, and it is not awaited here.
        if (page == pageIndex && epoch == viewEpoch) EnsurePageLinksAsync(page);
    }

    private async Task ActivatePageAsync(int index, bool waitForRender = true)
    {
        if (index == pageIndex) return;
        // The page does not change if the inline text cannot be committed.
        if (!CommitInlineText()) return; // invalid or restricted text preserves its status
        ClearPageDetails();
        CancelDrag(); selectedId = null; ClearTextSelection(); ClearTableSelection();
        pageIndex = index;
        // The target page's preview is consumed: its frame is adopted as the active image, and its
        // surface is removed because PageSurface now draws that page.
        if (previews.Remove(index, out var preview))
        {
            if (preview.Image.Source is BitmapSource frame) { PageImage.Source = frame; PageImage.Tag = index; }
            DocumentPages.Children.Remove(preview.Surface);
        }
        await RenderActivePageAsync(waitForRender);
    }

    private void RefreshPreviewScenes()
    {
        if (scrollLayout is null) return;
        // Visible pages, with an 80-unit margin, excluding the active page.
        var visible = scrollLayout.VisiblePages(ViewTop, ViewHeight, 80).Where(i => i != pageIndex).ToHashSet();
        // Previews that scrolled out of range lose their surface and entry.
        foreach (var stale in previews.Keys.Where(k => !visible.Contains(k)).ToArray())
        { DocumentPages.Children.Remove(previews[stale].Surface); previews.Remove(stale); }
        foreach (var page in visible)
        {
            if (!previews.TryGetValue(page, out var preview))
            {
                var surface = new Grid { Background = Brushes.White };
                var image = new Image { Stretch = Stretch.Fill };
                var overlay = new Canvas { Background = Brushes.Transparent, ClipToBounds = true };
                surface.Children.Add(image); surface.Children.Add(PageLoadingIndicator(image)); surface.Children.Add(overlay);
                preview = new PagePreview(surface, image, overlay);
                previews[page] = preview;
                DocumentPages.Children.Add(surface);
                // A click on a preview activates that page and then replays the click there, but
                // only if the window is still idle and the activation succeeded.
                overlay.MouseLeftButtonDown += async (_, e) =>
                {
                    if (busy) return;
                    e.Handled = true;
                    // The point is read before awaiting because activation removes this overlay
                    // from the canvas.
                    var point = e.GetPosition(overlay);
                    try
                    {
                        await ActivatePreviewAsync(page);
                        if (!busy && pageIndex == page) HandlePagePoint(point, e);
                    }
                    catch (Exception exception) { ShowError(exception); }
                };
            }
            PositionPage(preview.Surface, page);
            preview.Overlay.Cursor = TextCanvas.Cursor;
            // Without a cached frame the previous image stays, avoiding a flash to blank.
            preview.Image.Source = CachedPageFrame(page) ?? preview.Image.Source;
            DrawPreviewAdditions(page, preview.Overlay);
            // Links are not requested while busy or suspended.
            if (!busy && !scrollSuspended) EnsurePageLinksAsync(page);
        }
        TrimPageCache();
    }
    private async Task ActivatePreviewAsync(int page)
    {
        // This is a light suspension, without waiting for the analysis tasks.
        await SuspendScrollCoreAsync(false);
        if (navigationDisposed) return;
        // Previews are rebuilt after activation because the previously active page now needs a
        // preview surface.
        try { await ActivatePageAsync(page); RefreshPreviewScenes(); }
        finally { scrollSuspended = false; }
    }

    private void DrawPreviewAdditions(int page, Canvas overlay)
    {
        // The overlay is rebuilt from scratch: links first, then this page's additions on top.
        overlay.Children.Clear();
        DrawPageLinks(page, overlay);
        foreach (var item in workspace.Additions.Where(a => a.Page == page)) overlay.Children.Add(CreateAdditionBox(item));
    }

    private async Task StartPreviewBoxAsync(TextAddition item, MouseButtonEventArgs e)
    {
        e.Handled = true;
        try
        {
            // A box on a preview page first makes that page active; the interaction starts only if
            // that succeeded and nothing is busy.
            if (item.Page != pageIndex) await ActivatePreviewAsync(item.Page);
            if (!busy && item.Page == pageIndex) StartBoxInteraction(item.Id, e);
        }
        catch (Exception exception) { ShowError(exception); }
    }

    private void TrimPageCache()
    {
        // At most 24 link sets are kept, evicting the page farthest from the active page first.
        // With active page 10 and stale pages 2, 9 and 30, page 30 goes first. The active page and
        // previewed pages are never evicted, so the loop stops once only they remain.
        while (pageLinks.Count > 24)
        {
            var staleLinkPages = pageLinks.Keys.Where(k => k != pageIndex && !previews.ContainsKey(k))
                .OrderByDescending(k => Math.Abs(k - pageIndex)).ToArray();
            if (staleLinkPages.Length == 0) break;
            pageLinks.Remove(staleLinkPages[0]);
        }
        // Bitmaps are limited to 8 and to FullPagePixelBudget total pixels. The highest
        // CachePriority is evicted first, and protected pages can leave both limits exceeded.
        while (pageBitmaps.Count > 8 || pageBitmaps.Values.Sum(b => (long)b.PixelWidth * b.PixelHeight) > FullPagePixelBudget)
        {
            var stale = pageBitmaps.Keys.Where(k => k != pageIndex && !previews.ContainsKey(k))
                .OrderByDescending(CachePriority).ToArray();
            if (stale.Length == 0) break; pageBitmaps.Remove(stale[0]);
        }
    }

    private void Document_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Ignores ScrollChanged bubbling from nested scroll viewers.
        if (e.OriginalSource != DocumentScroll) return;
        // A plain scroll, without an extent or viewport change, sets the
        // direction in which neighbouring pages are prefetched.
        if (!zoomingWithWheel && !scrollSuspended && !busy && e.VerticalChange != 0 &&
            e.ExtentHeightChange == 0 && e.ViewportHeightChange == 0)
            pagePrefetchDirection = Math.Sign(e.VerticalChange);
        RequestVisiblePages();
    }

    /// <summary>
    /// Previews are refreshed synchronously and a pass is marked pending. A second loop is never
    /// started while one runs, because the running loop continues while scrollPending stays set.
    /// </summary>
    private void RequestVisiblePages()
    {
        if (scrollSuspended || busy || zoomingWithWheel || navigationDisposed || scrollLayout is null) return;
        CancelPagePrefetch();
        RefreshPreviewScenes();
        scrollPending = true;
        if (!scrolling) scrollTask = RefreshVisiblePagesAsync();
    }

    private async Task RefreshVisiblePagesAsync()
    {
        // The scrolling flag is what makes RequestVisiblePages only mark work pending instead of
        // starting a second loop.
        scrolling = true;
        try
        {
            while (scrollPending && !scrollSuspended && !busy && !zoomingWithWheel && scrollLayout is not null)
            {
                RefreshPreviewScenes();
                // Drain background neighbourhoods before foreground rendering.
                // Every scroll ticket calls this method, so a thumb drag or wheel
                // gesture produces another pass after each cancelled ring settles.
                await linkLoadingTask;
                await visibleWordsTask;
                await PrioritizeVisiblePreviewsAsync();
            }
        }
        catch (Exception exception) { StatusLabel.Text = "Scroll interrotto"; ShowError(exception); }
        finally
        {
            scrolling = false;
            // A wheel or viewport change may have arrived while this cancellable
            // pass was waiting for existing work. The operation itself cannot
            // schedule its follow-up scroll, so a pass still pending is queued here.
            if (scrollPending && !scrollSuspended && !busy && !zoomingWithWheel && !navigationDisposed && scrollLayout is not null)
                RequestVisiblePages();
        }
    }


    // Ctrl+wheel zooms around the pointer wherever WPF routed it; any other
    // wheel input ends an active wheel zoom.
    private async void Document_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            StopWheelZoom();
            return;
        }
        if (workspace.PageCount == 0) return;
        // Handling the preview event keeps the ScrollViewer from also scrolling on Ctrl+wheel.
        e.Handled = true;
        await WheelZoomAsync(e.Delta, e.GetPosition(DocumentScroll));
    }

    // A single burst becomes several small, geometric steps. Logarithmic
    // interpolation keeps each visible scale change uniform, with one step
    // every 8 ms.
    private async Task WheelZoomAsync(int delta, Point viewportPoint)
    {
        if (navigationDisposed || busy || workspace.PageCount == 0 || delta == 0) return;
        // Each 120 delta units multiply the target by 1.1, and a burst accumulates: from zoom 1.0,
        // two notches give 1.21, clamped to the zoom range.
        wheelTarget = Math.Clamp((wheelTarget ?? zoom) * Math.Pow(1.1, delta / 120.0), MinimumZoom, MaximumZoom);
        wheelPoint = viewportPoint;
        // If a loop is already running, only the target and pointer are updated here; the loop
        // reads them on its next step.
        if (zoomingWithWheel) return;
        zoomingWithWheel = true;
        // The epoch ties the loop to this gesture. StopWheelZoom increments it, which ends the
        // loop and skips the cleanup below.
        var epoch = ++wheelEpoch;
        // Use cheaper bitmap scaling while the gesture runs and restore high
        // quality once it settles.
        SetZoomSampling(true);
        long previousTick = Stopwatch.GetTimestamp();
        try
        {
            while (epoch == wheelEpoch && wheelTarget is double target)
            {
                if (navigationDisposed || busy) break;
                await Task.Delay(8);
                if (epoch != wheelEpoch || busy || navigationDisposed) break;
                target = wheelTarget ?? target;
                long currentTick = Stopwatch.GetTimestamp();
                double elapsedSeconds = Stopwatch.GetElapsedTime(previousTick, currentTick).TotalSeconds;
                previousTick = currentTick;
                double logarithmicDelta = Math.Log(target / zoom);
                // Each step covers the fraction 1 − e^(−32·t) of the remaining logarithmic
                // distance, about 0.226 at 8 ms. From 1.0 toward 1.21, the first step reaches
                // about 1.044. Within 0.002 in log space it snaps to the target.
                double next = Math.Abs(logarithmicDelta) < 0.002 ? target : zoom * Math.Exp(logarithmicDelta * (1 - Math.Exp(-32 * elapsedSeconds)));
                await ZoomAtAsync(next, wheelPoint);
                // Stop once the target is reached and no further wheel input moved it.
                if (wheelTarget == target && next == target) wheelTarget = null;
            }
        }
        finally
        {
            // Cleanup runs only if no StopWheelZoom or newer gesture took over the epoch, since
            // that already reset the state.
            if (epoch == wheelEpoch)
            {
                zoomingWithWheel = false;
                wheelTarget = null;
                SetZoomSampling(false);
                // Render the visible pages and their details at the settled zoom.
                RequestVisiblePages();
                RequestPageDetails();
            }
        }
    }

    private void StopWheelZoom()
    {
        // A refresh is requested only if a zoom was running, because refresh requests are skipped
        // during a wheel zoom. zoomingWithWheel is cleared first so those requests are not
        // rejected.
        bool active = zoomingWithWheel;
        ++wheelEpoch;
        zoomingWithWheel = false;
        wheelTarget = null;
        SetZoomSampling(false);
        if (active)
        {
            RequestVisiblePages();
            RequestPageDetails();
        }
    }

    // Interactive zoom temporarily magnifies already-rendered frames. Use cheaper
    // scaling while it runs and restore crisp scaling once it finishes; no save,
    // render or text-analysis work is changed by this visual rendering option.
    private void SetZoomSampling(bool interacting)
    {
        BitmapScalingMode mode = interacting ? BitmapScalingMode.LowQuality : BitmapScalingMode.HighQuality;
        RenderOptions.SetBitmapScalingMode(PageImage, mode);
        RenderOptions.SetBitmapScalingMode(PageDetailCanvas, mode);
        foreach (var preview in previews.Values) RenderOptions.SetBitmapScalingMode(preview.Image, mode);
    }

    private Task ZoomAtAsync(double value, Point? viewportPoint = null)
    {
        // The work is synchronous; the returned task is always already completed.
        if (busy || workspace.PageCount == 0 || !double.IsFinite(value)) return Task.CompletedTask;
        value = Math.Clamp(value, MinimumZoom, MaximumZoom);
        if (Math.Abs(value - zoom) < .00001) return Task.CompletedTask;
        EndPan(); CancelDrag();
        // Viewport callbacks triggered by the layout change or scrolling must not
        // enumerate the transitional layout. The visible pages are requested once
        // after the offsets settle.
        scrollSuspended = true;
        try
        {
            var viewportAnchor = viewportPoint ?? new Point(DocumentScroll.ActualWidth / 2, DocumentScroll.ActualHeight / 2);
            var pagesPoint = DocumentScroll.TranslatePoint(viewportAnchor, DocumentPages);
            var anchorPage = scrollLayout!.PageAt(pagesPoint.Y);
            var oldAnchor = scrollLayout.PageBounds(anchorPage);
            // The anchor offset inside its page is stored in unzoomed units. At zoom 1.0, a point
            // 200 px into a page is 200 units, which becomes 300 px at zoom 1.5.
            var anchorX = (pagesPoint.X - oldAnchor.X) / zoom; var anchorY = (pagesPoint.Y - oldAnchor.Y) / zoom;
            zoom = value;
            EnsurePageStrip(); DrawAdditions();
            // Measures the resized canvas so point translation and scrolling use the new extent.
            DocumentScroll.UpdateLayout();
            var newAnchor = scrollLayout.PageBounds(anchorPage);
            var afterPages = DocumentPages.TranslatePoint(new Point(newAnchor.X + anchorX * zoom, newAnchor.Y + anchorY * zoom), DocumentScroll);
            DocumentScroll.ScrollToHorizontalOffset(DocumentScroll.HorizontalOffset + afterPages.X - viewportAnchor.X);
            // Scrolling by the difference between the anchor's new screen position and the
            // original pointer keeps the same document point under the pointer.
            DocumentScroll.ScrollToVerticalOffset(DocumentScroll.VerticalOffset + afterPages.Y - viewportAnchor.Y);
            // Applies the new offsets before previews are recomputed from ViewTop.
            DocumentScroll.UpdateLayout();
            RefreshPreviewScenes(); UpdateViewportControls();
        }
        catch (Exception exception) { StopWheelZoom(); StatusLabel.Text = "Impossibile aggiornare lo zoom"; ShowError(exception); }
        finally { scrollSuspended = false; }
        // Runs after scrollSuspended is cleared, so the visible pages are requested once for the
        // settled offsets.
        RequestVisiblePages();
        return Task.CompletedTask;
    }

    private void UpdateViewportControls()
    {
        // The page is shown 1-based, or "0" for an empty document; only changed texts are
        // assigned.
        string page = workspace.PageCount > 0 ? (pageIndex + 1).ToString() : "0";
        if (PageInput.Text != page) PageInput.Text = page;
        string count = $"/ {workspace.PageCount}";
        if (PageCountLabel.Text != count) PageCountLabel.Text = count;
        string zoomText = $"{zoom:P0}";
        if (ZoomLabel.Text != zoomText) ZoomLabel.Text = zoomText;
    }

    private async Task NavigatePageStepAsync(int direction)
    {
        // The index is clamped, so stepping past either end navigates to the first or last page.
        if (!busy && workspace.PageCount > 0) await GoToAsync(Math.Clamp(pageIndex + direction, 0, workspace.PageCount - 1));
    }

    /// <summary>
    /// The first page maps to offset 0 so the top padding stays visible; other pages add the
    /// padding to their layout top.
    /// </summary>
    private double PageScrollTop(int index) => index == 0 ? 0 : scrollLayout!.PageBounds(index).Top + DocumentScroll.Padding.Top;

    private void SyncTextAngle(double angle)
    {
        // Shows up to six decimals in the current culture.
        TextAngleInput.Text = ObjectRotation.DisplayAngle(angle).ToString("0.######", System.Globalization.CultureInfo.CurrentCulture);
    }

    // Accept the current culture's number format and, failing that, the
    // invariant one; thousands separators are not allowed.
    private static double ReadObjectAngle(string text)
    {
        // Under an Italian culture, "12,5" parses on the first try. "12.5" fails there because
        // group separators are not allowed, then parses as 12.5 invariantly. NaN, infinities and
        // values outside −360 to 360 are rejected.
        if ((!double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double angle) &&
             !double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out angle)) ||
            !double.IsFinite(angle) || angle is < -360 or > 360)
            throw new InvalidOperationException("Inserisci un angolo fra −360° e 360°. Sono ammessi anche i decimali.");
        return angle;
    }

    // With an inline draft the editor updates immediately; otherwise a selected
    // text box is rotated, or the angle applies to the next inserted text.
    private void ApplyTextAngle()
    {
        if (!TextAngleInput.IsEnabled) return;
        try
        {
            double normalized = ObjectRotation.Normalize(ReadObjectAngle(TextAngleInput.Text));
            if (inlineDraft is { } draft)
            {
                inlineDraft = WithObjectAngle(draft, normalized);
                UpdateInlineEditor();
            }
            else if (Selected is { Stamp: null } existing) RotateObject(existing, normalized);
            else textInsertionAngle = normalized;
            SyncTextAngle(normalized);
        }
        catch (Exception exception) { ShowError(exception); SyncStyle(); }
    }

    private void TextAngle_Click(object sender, RoutedEventArgs e) => ApplyTextAngle();

    private void TextAngle_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            ApplyTextAngle();
        }
    }

    private void ApplyObjectAngle(bool signature)
    {
        // Acts only when idle and unrestricted, when the selection is a stamp whose IsSignature
        // matches the input used, and when pending inline text commits.
        if (busy || restriction is not null || Selected is not { Stamp: { } stamp } selected || stamp.IsSignature != signature || !CommitInlineText()) return;
        try { RotateObject(selected, ReadObjectAngle((signature ? SignatureAngleInput : StampAngleInput).Text)); }
        catch (Exception exception) { ShowError(exception); SyncStyle(); }
    }

    private void RotateObject(TextAddition item, double angle)
    {
        // Any drag is ended before the rotated copy replaces the item.
        CancelDrag();
        workspace.Update(WithObjectAngle(item, angle));
        SyncStyle(); AfterEdit();
    }

    // Keep the rotated object centred on its previous bounds and inside the page.
    private TextAddition WithObjectAngle(TextAddition item, double angle)
    {
        var updated = item with { Rotation = ObjectRotation.Normalize(angle) };
        // An unchanged normalized angle returns the same instance, leaving the position untouched.
        if (updated.Rotation == item.Rotation) return item;
        var old = TextAdditionRendering.Measure(item);
        var measured = TextAdditionRendering.Measure(updated);
        var size = workspace.PageSize(item.Page);
        return updated with
        {
            X = Math.Clamp(item.X + (old.Width - measured.Width) / 2, 0, Math.Max(0, size.Width * .75 - measured.Width)),
            Y = Math.Clamp(item.Y + (old.Height - measured.Height) / 2, 0, Math.Max(0, size.Height * .75 - measured.Height))
        };
    }

    /// <summary>
    /// The sender tells whether the signature or the stamp input applies.
    /// </summary>
    private void ObjectAngle_Click(object sender, RoutedEventArgs e) => ApplyObjectAngle(sender == SignatureAngleApplyButton);
    private void ObjectAngle_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            ApplyObjectAngle(sender == SignatureAngleInput);
        }
    }

    private void ObjectAngleStep_Click(object sender, RoutedEventArgs e)
    {
        // Works for any stamp, signature or not, under the same idle, restriction and commit
        // checks.
        if (busy || restriction is not null || Selected is not { Stamp: { } } selected || !CommitInlineText()) return;
        try
        {
            string step = (string)((FrameworkElement)sender).Tag;
            // The Tag holds "reset" or a step parsed invariantly, such as "90", added to the
            // current rotation; WithObjectAngle then normalizes the sum.
            RotateObject(selected, step == "reset" ? 0 : selected.Rotation + double.Parse(step, System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception exception) { ShowError(exception); SyncStyle(); }
    }
    private void ShowOcrProgress(OcrProgress progress)
    {
        ocrProgress = progress;
        // Integer percentage, 0 when there are no pages: 3 of 8 pages gives 37.
        int percentage = progress.TotalPages == 0 ? 0 : progress.CompletedPages * 100 / progress.TotalPages;
        string page = progress.PageNumber is { } p ? $" · Pagina {p}" : "";
        var elapsed = ocrElapsed.Elapsed;
        // Elapsed time as minutes:seconds, for example 2:05.
        string time = $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}";
        // A requested cancellation replaces the stage text until the current page ends.
        string detail = ocrCancellation?.IsCancellationRequested == true ? "Annullamento al termine della pagina in corso…" : progress.Stage;
        OcrStatusLabel.Text = $"OCR{page} · {progress.CompletedPages}/{progress.TotalPages} pagine · {percentage}%";
        OcrStatusStage.Text = detail + " · " + time;
        OcrStatusProgress.Value = percentage;
        // The same summary goes to both the OCR progress label and the main status bar.
        OcrProgressLabel.Text = StatusLabel.Text = $"{OcrStatusLabel.Text} · {detail} · Tempo trascorso {time}";
    }

    private async void OcrTool_Click(object sender, RoutedEventArgs e) => await OpenOcrDialogAsync();
}
