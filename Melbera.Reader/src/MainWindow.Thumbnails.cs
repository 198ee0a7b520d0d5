/*
 * Keeps a list of page thumbnails in step with the current page and renders images only for the
 * rows in view. ResetThumbnails builds one placeholder per page. Scroll, visibility and edit
 * changes call RequestThumbnails, which sets a pending flag and starts RenderThumbnailsAsync
 * unless it is already running. The render loop compares thumbnailVersion to drop stale results,
 * and it keeps a bounded number of images. The thumbnailSyncing flag prevents the programmatic
 * selection changes made by SyncThumbnailSelection from re-entering page navigation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Melbera.Reader;

/// <summary>Visible page thumbnails and thumbnail navigation.</summary>
public partial class MainWindow {
    /// <summary>Builds page placeholders without rasterizing the whole document.</summary>
    private void ResetThumbnails() {
        // Bumping the version makes any render in progress stop before it writes into the new
        // items.
        thumbnailVersion++;
        // Suppresses selection-changed handling while the collection is rebuilt.
        thumbnailSyncing = true;
        thumbnailItems.Clear();
        for (var index = 0; index < workspace.PageCount; index++)
            thumbnailItems.Add(new(index));
        thumbnailSyncing = false;
        SyncThumbnailSelection();
        RequestThumbnails();
    }

    /// <summary>
    /// Clearing every image and bumping the version forces redraws, for example after additions
    /// change.
    /// </summary>
    private void InvalidateThumbnails() { thumbnailVersion++; foreach (var item in thumbnailItems) item.Image = null; RequestThumbnails(); }

    private void SyncThumbnailSelection() {
        // Leaves the selection alone during a thumbnail drag, and when it already matches the
        // current page.
        if (ThumbnailList is null || thumbnailItems.Count == 0 || thumbnailDragging || thumbnailDragCandidate is not null || ThumbnailList.SelectedIndex == pageIndex) return;
        thumbnailSyncing = true;
        ThumbnailList.SelectedIndex = pageIndex;
        if (ThumbnailsPanel.Visibility == Visibility.Visible && pageIndex < thumbnailItems.Count) BringThumbnailIntoView(pageIndex);
        thumbnailSyncing = false;
    }

    private async void Thumbnail_SelectionChanged(object sender, SelectionChangedEventArgs e) {
        // Only user selections navigate; programmatic ones are ignored through thumbnailSyncing.
        if (thumbnailSyncing || busy || thumbnailDragging || thumbnailDragCandidate is not null || ThumbnailList.SelectedItem is not ThumbnailItem item) return;
        await GoToAsync(item.Page);
        SyncThumbnailSelection();
        if (ThumbnailList.SelectedIndex >= 0) BringThumbnailIntoView(ThumbnailList.SelectedIndex);
    }

    private void BringThumbnailIntoView(int index) {
        if (index < 0 || index >= thumbnailItems.Count) return;
        ThumbnailList.ScrollIntoView(thumbnailItems[index]);
        var scroll = thumbnailScroll;
        if (scroll is null || scroll.ViewportHeight <= 0) return;
        // Offsets are compared with item indexes, so one scroll unit is one item. With offset 10
        // and viewport 5.7, five rows count as visible, and index 16 scrolls to offset 12.
        var visible = Math.Max(1, (int)Math.Floor(scroll.ViewportHeight));
        if (index < scroll.VerticalOffset) scroll.ScrollToVerticalOffset(index);
        else if (index >= scroll.VerticalOffset + visible) scroll.ScrollToVerticalOffset(index - visible + 1);
    }

    private void Thumbnail_ScrollChanged(object sender, ScrollChangedEventArgs e) {
        // Remembers the list's own inner ScrollViewer, which later supplies the visible range.
        if (e.OriginalSource is ScrollViewer scroll && IsWithin(scroll, ThumbnailList)) {
            thumbnailScroll = scroll;
            RequestThumbnails();
        }
    }

    /// <summary>Coalesces repeated requests and cancels stale work at the next page boundary.</summary>
    private void RequestThumbnails() {
        if (busy || thumbnailSuspended || navigationDisposed || ThumbnailsPanel is null || ThumbnailsPanel.Visibility != Visibility.Visible || thumbnailItems.Count == 0) return;
        // If a render is already looping, the pending flag makes it run another pass instead of
        // starting a second task.
        thumbnailPending = true;
        if (!thumbnailRunning) thumbnailTask = RenderThumbnailsAsync();
    }

    private async Task SuspendThumbnailsAsync() {
        thumbnailSuspended = true;
        thumbnailPending = false;
        // Waits for the render in progress to notice the suspension and finish.
        await thumbnailTask;
    }

    private async Task RenderThumbnailsAsync() {
        thumbnailRunning = true;
        // Yielding at background priority lets bursts of scroll events pile into one pending pass.
        await Dispatcher.Yield(DispatcherPriority.Background);
        try {
            while (thumbnailPending && !busy && !thumbnailSuspended && !navigationDisposed && ThumbnailsPanel.Visibility == Visibility.Visible) {
                thumbnailPending = false;
                var version = thumbnailVersion;
                // Offset 3.4 gives first row 3, clamped to a valid index.
                var firstVisible = Math.Clamp((int)Math.Floor(thumbnailScroll?.VerticalOffset ?? 0), 0, thumbnailItems.Count - 1);
                // Without a known viewport, 4 rows are assumed. One extra row covers a partly
                // visible item. The total is capped at ThumbnailImageLimit.
                var visibleCount = Math.Clamp((int)Math.Ceiling(thumbnailScroll?.ViewportHeight ?? 4) + 1, 1, ThumbnailImageLimit);
                // With viewport 5.2 the count is ceil(5.2) + 1 = 7, limited to the items that
                // remain after firstVisible.
                var visible = Enumerable.Range(firstVisible, Math.Min(visibleCount, thumbnailItems.Count - firstVisible)).ToHashSet();
                foreach (var index in visible) {
                    // A new request breaks out so the outer loop restarts with the current scroll
                    // position.
                    if (busy || thumbnailSuspended || thumbnailPending || navigationDisposed || version != thumbnailVersion) break;
                    var item = thumbnailItems[index];
                    if (item.Image is not null) continue;
                    // Pages are rasterized at 0.16 scale, then additions on that page are drawn on
                    // top.
                    var raster = await workspace.RenderAsync(index, 0.16);
                    // The version is checked again after the await because the list may have been
                    // rebuilt meanwhile.
                    if (version != thumbnailVersion || navigationDisposed) break;
                    var size = workspace.PageSize(index);
                    item.Image = DrawThumbnail(raster, new Size(size.Width, size.Height),
                        workspace.Additions.Where(a => a.Page == index));
                }
                // Keeps at most ThumbnailImageLimit images in total. With a limit of 10 and 5 visible,
                // the first 5 off-screen images in list order stay and the rest are cleared.
                foreach (var item in thumbnailItems.Where(t => t.Image is not null && !visible.Contains(t.Page)).Skip(Math.Max(0, ThumbnailImageLimit - visible.Count)))
                    item.Image = null;
            }
        } catch (Exception error) {
            if (!navigationDisposed)
                StatusLabel.Text = "Miniatura non disponibile: " + error.Message;
        } finally {
            thumbnailRunning = false;
        }
    }

    private static BitmapSource DrawThumbnail(BitmapSource background, Size pageSize, IEnumerable<TextAddition> additions) {
        // The page is fitted into a 130×164 box. An A4 size of 595×842 gives scale 0.1948, width
        // ceil(115.9) = 116 and height 164.
        var scale = Math.Min(130 / pageSize.Width, 164 / pageSize.Height);
        var width = Math.Max(1, (int)Math.Ceiling(pageSize.Width * scale));
        var height = Math.Max(1, (int)Math.Ceiling(pageSize.Height * scale));
        DrawingVisual visual = new();
        using (var context = visual.RenderOpen()) {
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            context.DrawImage(background, new Rect(0, 0, width, height));
            // Additions are drawn with an extra 96/72 factor over the background scale.
            context.PushTransform(new ScaleTransform(scale * 96 / 72, scale * 96 / 72));
            foreach (var item in additions) {
                var size = TextAdditionRendering.RawMeasure(item);
                context.PushTransform(new TranslateTransform(item.X, item.Y));
                // Each addition gets three pushes (position, rotation offset, rotation), and the
                // three Pops below match them.
                var offset = ObjectRotation.Offset(size, item.Rotation);
                context.PushTransform(new TranslateTransform(offset.X, offset.Y));
                context.PushTransform(new RotateTransform(item.Rotation));
                if (item.Stamp is { } stamp)
                    context.DrawImage(StampArtwork.Image(stamp, item.StampWidth, item.Font, item.Color), new Rect(0, 0, size.Width, size.Height));
                else {
                    var brush = (Brush)new BrushConverter().ConvertFromString(item.Color)!;
                    var y = 0.0;
                    // Carriage returns are removed and lines are stacked at 1.25 times the font
                    // size.
                    foreach (var line in item.Text.Replace("\r", "").Split('\n')) {
                        FormattedText text = new(line, System.Globalization.CultureInfo.CurrentCulture,
                            FlowDirection.LeftToRight, new Typeface(item.Font), item.Size, brush, 1);
                        context.DrawText(text, new Point(0, y));
                        y += item.Size * 1.25;
                    }
                }
                context.Pop(); context.Pop(); context.Pop();
            }
            // Pops the outer scale transform.
            context.Pop();
        }
        RenderTargetBitmap image = new(width, height, 96, 96, PixelFormats.Pbgra32);
        image.Render(visual);
        // Freezing makes the bitmap read-only, so it can be shared safely.
        image.Freeze();
        return image;
    }

    private void ToggleThumbnails_Click(object sender, RoutedEventArgs e) {
        if (IsFullScreen) {
            // SetThumbnailsVisible refuses to show the panel in full screen, so full screen is
            // left first.
            ExitFullScreen(); SetThumbnailsVisible(true); return;
        }
        SetThumbnailsVisible(ThumbnailsPanel.Visibility != Visibility.Visible);
    }

    /// <summary>Shows or hides the complete page-navigation column.</summary>
    private void SetThumbnailsVisible(bool visible) {
        if (IsFullScreen && visible) return;
        if (!visible) {
            // The current width is saved before collapsing, using the declared width when the
            // column has not been laid out.
            if (ThumbnailsPanel.Visibility == Visibility.Visible)
                lastThumbnailsWidth = ThumbnailsColumn.ActualWidth > 0 ? ThumbnailsColumn.ActualWidth : ThumbnailsColumn.Width.Value;
            ThumbnailsPanel.Visibility = ThumbnailsSplitter.Visibility = Visibility.Collapsed;
            ThumbnailsColumn.MinWidth = 0; ThumbnailsColumn.Width = new(0);
            ThumbnailsSplitterColumn.Width = new(0);
        } else {
            ThumbnailsColumn.MinWidth = 120;
            // The restored width is clamped to 120–260, so a stored 300 becomes 260.
            ThumbnailsColumn.Width = new(Math.Clamp(lastThumbnailsWidth, 120, 260));
            ThumbnailsSplitterColumn.Width = new(6);
            ThumbnailsPanel.Visibility = ThumbnailsSplitter.Visibility = Visibility.Visible;
            BringThumbnailIntoView(pageIndex);
            RequestThumbnails();
        }
        ToggleThumbnailsButton.ToolTip = visible ? "Nascondi miniature (F9)" : "Mostra miniature (F9)";
    }
}
