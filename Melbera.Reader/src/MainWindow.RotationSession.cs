/*
 * Handles page rotation and undo/redo for the open document, a drag handle on the canvas that
 * rotates the selected addition, saving and restoring window and tool settings, and choosing and
 * placing signatures. Page rotation and document history steps run inside RunAsync: they suspend
 * scrolling, change the workspace, then rebuild the page strip, render and scroll back to the
 * current page. A rotation drag goes from DrawRotationHandle to RotationHandlePressed and
 * BeginRotationDrag, then PreviewRotationDrag on each move and FinishRotationDrag on release.
 * Those steps share rotationDrag, rotationPreview and rotationHandleRaw, and only the finish
 * writes to the workspace. ApplyClientState loads and clamps saved settings into startupState,
 * RestoreSessionAsync reopens the document from it, and CaptureClientState builds the state that
 * SaveClientState writes.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace Melbera.Reader;
/// <summary>Main editing window.</summary>
public partial class MainWindow : Window
{
    private async Task RotateAsync(int angle, bool allPages)
    {
        // Rotation is refused while busy, with no pages, or when pending inline text cannot be
        // committed, so the structural change only happens after that text is in the workspace.
        if (busy || workspace.PageCount == 0 || !CommitInlineText()) return;
        await RunAsync(async () =>
        {
            await SuspendScrollAsync();
            workspace.RotatePages(allPages ? Enumerable.Range(0, workspace.PageCount) : [pageIndex], angle);
            // The selection, text selection and search results are dropped so none of them still
            // points into the layout from before the rotation.
            selectedId = null;
            ClearTextSelection(); InvalidateSearch();
            ResetPageStrip();
            await RenderAsync();
            InvalidateThumbnails();
            // Rendering rotated pages changes page heights, so the offset is recomputed for the
            // current page instead of keeping the old scroll position.
            DocumentScroll.ScrollToVerticalOffset(PageScrollTop(pageIndex));
            StatusLabel.Text = allPages ? "Tutte le pagine ruotate · Ctrl+S per salvare · Ctrl+Z per annullare" : "Pagina ruotata · Ctrl+S per salvare · Ctrl+Z per annullare";
        });
    }

    private async Task ChangeHistoryAsync(bool redo)
    {
        if (busy) return;
        // With an inline editor open, undo and redo act only on the editor's own text and leave
        // the document history untouched.
        if (inlineEditor is { } editor)
        {
            if (redo) editor.Redo(); else editor.Undo();
            UpdateControls();
            return;
        }
        // Before a document history step, every tool mode and pending placement is cancelled so no
        // half-armed tool acts on the restored state.
        textMode = selectMode = false; StopEraser(); StopTable();
        pendingStamp = null; pendingCodedText = null;
        await RunAsync(async () =>
        {
            await SuspendScrollAsync();
            // Page rotations and the structure revision are captured before the step. If undo
            // reverts a page rotation, the arrays differ and the pages are rebuilt. If it only
            // removes a text addition, both match and AfterEdit alone runs.
            int[] rotations = Enumerable.Range(0, workspace.PageCount).Select(workspace.PageRotationAt).ToArray();
            int revision = workspace.StructureRevision;
            if (redo) workspace.Redo(); else workspace.Undo();
            // The history step may have removed the selected addition, so a selection id that no
            // longer resolves is cleared.
            if (Selected is null) selectedId = null;
            SyncStyle();
            // SequenceEqual also reports a difference when the page count changed, so added or
            // removed pages trigger the rebuild as well.
            if (revision != workspace.StructureRevision || !rotations.SequenceEqual(Enumerable.Range(0, workspace.PageCount).Select(workspace.PageRotationAt)))
            {
                // Undo can remove pages. For example, pageIndex 4 with 3 pages left becomes 2.
                pageIndex = Math.Clamp(pageIndex, 0, workspace.PageCount - 1);
                ClearTextSelection(); ResetPageStrip(); ResetThumbnails();
                await RenderAsync();
                DocumentScroll.ScrollToVerticalOffset(PageScrollTop(pageIndex));
            }
            AfterEdit();
        });
    }
    private void DrawRotationHandle()
    {
        // The fields are reset first so every early return leaves no stale handle for
        // PositionRotationHandle to move, because that method does nothing when they are null.
        rotationHandle = null; rotationStem = null; rotationBox = null;
        // A handle is drawn only for a selected addition on the current page, and only when no
        // editor, restriction or other tool mode is active.
        if (inlineEditor is not null || restriction is not null || HandMode || selectMode || tableMode || eraserMode || Selected is not { } item || item.Page != pageIndex) return;
        // The rendered box is found by its Tag matching the addition id. If the addition has no
        // box on the canvas, no handle is drawn.
        rotationBox = TextCanvas.Children.OfType<Border>().FirstOrDefault(box => Equals(box.Tag, item.Id));
        if (rotationBox is null) return;
        rotationStem = new System.Windows.Shapes.Line { Stroke = Brushes.RoyalBlue, StrokeThickness = 1.5, IsHitTestVisible = false };
        rotationHandle = new Border
        {
            Width = 22, Height = 22,
            CornerRadius = new CornerRadius(RotationHandleRadius), BorderThickness = new Thickness(1.5),
            BorderBrush = Brushes.RoyalBlue, Background = Brushes.White, Cursor = Cursors.Hand,
            ToolTip = "Trascina per ruotare",
            Child = new TextBlock { Text = "⟳", FontSize = 15, Foreground = Brushes.RoyalBlue,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        AutomationProperties.SetName(rotationHandle, "Maniglia di rotazione");
        rotationHandle.MouseLeftButtonDown += RotationHandlePressed;
        TextCanvas.Children.Add(rotationStem);
        TextCanvas.Children.Add(rotationHandle);
        // During a drag the preview is used, so a redraw keeps showing the angle being dragged
        // rather than the stored one.
        var geometry = rotationPreview is null ? item : rotationPreview;
        if (rotationPreview is not null) PositionRotationBox(geometry);
        // The unrotated measure is kept in rotationHandleRaw because BeginRotationDrag reuses it
        // as the base size for the whole gesture.
        rotationHandleRaw = TextAdditionRendering.RawMeasure(geometry);
        PositionRotationHandle(geometry, rotationHandleRaw, ObjectRotation.Bounds(rotationHandleRaw, geometry.Rotation).Size);
    }
    private void PositionRotationHandle(TextAddition item, Size raw, Size bounds)
    {
        if (rotationHandle is null || rotationStem is null) return;
        var (pageWidth, pageHeight) = workspace.PageSize(item.Page);
        // The pivot is the centre of the rotated bounds, scaled to screen units. For example, X
        // 100, bounds width 50 and Scale 2 give a centre x of (100 + 25) * 2 = 250. Half the
        // unrotated height sets the stem start, and the page size at the current zoom is passed as
        // the limit.
        var (startX, startY, x, y) = RotationGeometry.Handle(
            (item.X + bounds.Width / 2) * Scale, (item.Y + bounds.Height / 2) * Scale,
            raw.Height * Scale / 2, item.Rotation, 24, 12,
            pageWidth * zoom, pageHeight * zoom);
        rotationStem.X1 = startX; rotationStem.Y1 = startY;
        rotationStem.X2 = x; rotationStem.Y2 = y;
        // Subtracting the radius centres the round handle on the computed end point instead of
        // placing its corner there.
        Canvas.SetLeft(rotationHandle, x - RotationHandleRadius);
        Canvas.SetTop(rotationHandle, y - RotationHandleRadius);
    }
    private void PositionRotationBox(TextAddition item)
    {
        // Only a box whose child already has a RotateTransform layout transform is updated. Any
        // other box is left as it is.
        if (rotationBox?.Child is FrameworkElement child && child.LayoutTransform is RotateTransform transform)
        {
            transform.Angle = item.Rotation;
            Canvas.SetLeft(rotationBox, item.X * Scale - 3);
            Canvas.SetTop(rotationBox, item.Y * Scale - 3);
        }
    }
    private void RotationHandlePressed(object sender, MouseButtonEventArgs e)
    {
        // The press is marked handled so it is not also processed by the canvas beneath the
        // handle.
        e.Handled = true;
        if (busy || restriction is not null || inlineEditor is not null || Selected is not { } item || item.Page != pageIndex) return;
        TextCanvas.Focus();
        var point = e.GetPosition(TextCanvas);
        BeginRotationDrag(item, point);
        // If the canvas cannot capture the mouse, the drag state is dropped again so no drag stays
        // half started without receiving moves.
        if (!TextCanvas.CaptureMouse()) ClearRotationDrag();
    }
    private void BeginRotationDrag(TextAddition item, Point point)
    {
        // The gesture is anchored at the item's screen centre and the press point. Later angles
        // are measured from this anchor relative to the item's starting rotation, using the size
        // measured when the handle was drawn.
        var raw = rotationHandleRaw;
        var bounds = ObjectRotation.Bounds(raw, item.Rotation).Size;
        rotationDrag = (item, raw, bounds,
            new RotationGesture((item.X + bounds.Width / 2) * Scale, (item.Y + bounds.Height / 2) * Scale, point.X, point.Y));
    }
    private void PreviewRotationDrag(Point point)
    {
        if (rotationDrag is not { } drag) return;
        var angle = drag.Gesture.AngleAt(drag.Item.Rotation, point.X, point.Y);
        var bounds = ObjectRotation.Bounds(drag.Raw, angle).Size;
        var (pageWidth, pageHeight) = workspace.PageSize(drag.Item.Page);
        // Angles whose rotated bounds exceed 75% of the page width or height are ignored. For
        // example, with a 595 wide page the limit is 446.25, so bounds 460 wide leave the previous
        // preview in place.
        if (bounds.Width > pageWidth * .75 || bounds.Height > pageHeight * .75) return;
        // Recenter uses the old and new bounds to keep the item centred as its rotated box grows
        // or shrinks, within the same 75% page limit.
        var candidate = RotationGeometry.Recenter(drag.Item, angle,
            drag.Bounds.Width, drag.Bounds.Height, bounds.Width, bounds.Height,
            pageWidth * .75, pageHeight * .75);
        // The candidate is only shown, not written. The workspace changes on release.
        rotationPreview = candidate;
        PositionRotationBox(candidate);
        PositionRotationHandle(candidate, drag.Raw, bounds);
    }
    private bool ClearRotationDrag()
    {
        // Returns true only when a drag was actually in progress.
        if (rotationDrag is null) return false;
        rotationDrag = null; rotationPreview = null;
        return true;
    }
    private void FinishRotationDrag(Point point)
    {
        // The release point gets one last preview. If that angle is rejected, the last accepted
        // preview is used, and if no angle was ever accepted nothing is written.
        PreviewRotationDrag(point);
        // The candidate must be read before ClearRotationDrag, which sets rotationPreview to null.
        var candidate = rotationPreview;
        ClearRotationDrag();
        TextCanvas.ReleaseMouseCapture();
        try { if (candidate is not null) workspace.Update(candidate); }
        catch (Exception ex) { ShowError(ex); }
        // Style, edit state and visible pages are refreshed even when the update failed, so the
        // screen matches whatever the workspace now holds.
        SyncStyle(); AfterEdit(); RequestVisiblePages();
    }
    private void RevealObjectTools()
    {
        // An addition being drafted inline takes precedence over the selection when choosing which
        // tools to reveal.
        if (IsFullScreen || ((inlineDraft ?? Selected) is not { } item)) return;
        toolPanelOverride = null; SetToolsVisible(true);
        // Signature stamps open the signatures section, other stamps open the stamps section, and
        // plain text opens the text section with all of its subsections expanded.
        var section = item.Stamp?.IsSignature == true ? SignaturesExpander : item.Stamp is not null ? StampsExpander : TextExpander;
        if (section == TextExpander)
        {
            FontExpander.IsExpanded = FontSizeExpander.IsExpanded = ColorExpander.IsExpanded = TextAngleExpander.IsExpanded = EditExpander.IsExpanded = true;
        }
        section.IsExpanded = true; UpdateToolPanel();
        // Scrolling is deferred to Loaded priority so the newly expanded sections have been laid
        // out before their position is measured with TranslatePoint.
        Dispatcher.BeginInvoke(() => { section.BringIntoView(); ToolsScroll.ScrollToVerticalOffset(section.TranslatePoint(new Point(), ToolsPanel).Y); if (inlineEditor is null) DocumentScroll.Focus(); }, System.Windows.Threading.DispatcherPriority.Loaded);
    }
    /// <summary>
    /// Non-finite values return the fallback unclamped, and finite ones are clamped. For example,
    /// Finite(NaN, 1180, 900, 8192) is 1180 and Finite(500, 1180, 900, 8192) is 900.
    /// </summary>
    private static double Finite(double value, double fallback, double min, double max) =>
        double.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
    private void ApplyClientState()
    {
        // Without a state path, no settings are read and startupState keeps whatever value it
        // already has.
        if (statePath is null) return;
        startupState = ClientState.Read(statePath);
        showAllTools = startupState.ShowAllTools;
        // A saved tool value that is not defined in the enum falls back to its default.
        lastTool = Enum.IsDefined(startupState.LastTool) ? startupState.LastTool : default;
        linkSecurity = startupState.LinkSecurity ?? new();
        automaticUpdates = startupState.AutomaticUpdates;
        // Only a saved DPI of exactly 300 selects Standard. Every other value selects High.
        finalizationQuality = startupState.FinalizationDpi == 300
            ? FinalizationQuality.Standard : FinalizationQuality.High;
        // A null path or one longer than 2048 characters is discarded, because the lifted
        // comparison with null is false.
        signingClientPath = startupState.SigningClientPath?.Length <= 2048 ? startupState.SigningClientPath : null;
        Width = Finite(startupState.Width, 1180, 900, 8192);
        Height = Finite(startupState.Height, 820, 600, 8192);
        // A saved position is used only when the saved window overlaps the virtual screen by more
        // than 160 by 80. A window saved wholly off screen, for example left -2000 on a screen
        // starting at 0, keeps the default startup location.
        if (startupState.Left is double left && startupState.Top is double top && double.IsFinite(left) && double.IsFinite(top))
        {
            var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            var bounds = Rect.Intersect(new Rect(left, top, Width, Height), screen);
            if (!bounds.IsEmpty && bounds.Width > 160 && bounds.Height > 80)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                // Top is raised to the screen top so the window's upper edge cannot start above
                // the virtual screen.
                Left = left; Top = Math.Max(top, screen.Top);
            }
        }
        if (startupState.Maximized) WindowState = WindowState.Maximized;
        lastToolsWidth = Finite(startupState.ToolsWidth, 300, MinimumToolsWidth, 600); ToolsColumn.Width = new(lastToolsWidth);
        SetToolsVisible(startupState.ToolsVisible);
        lastThumbnailsWidth = Finite(startupState.ThumbnailsWidth, 190, 120, 260);
        SetThumbnailsVisible(startupState.ThumbnailsVisible);
        // Only sections listed in SectionNames are restored, and each such name is cast as an
        // Expander.
        foreach (var name in SectionNames)
            if (startupState.Expanded?.TryGetValue(name, out var open) == true)
                ((Expander)FindName(name)).IsExpanded = open;
        // A pinned section is honoured only if it resolves to one of the main tool sections.
        if (startupState.ToolSection is { } selectedSection && FindName(selectedSection) is Expander pinned
            && MainToolSections.Contains(pinned)) toolPanelOverride = pinned;
        syncing = true;
        // A font that is not an installed system family with exactly that source name falls back
        // to Arial.
        FontInput.SelectedItem = System.Windows.Media.Fonts.SystemFontFamilies.Any(f => f.Source == startupState.Font) ? startupState.Font : "Arial";
        FontSizeInput.Text = Finite(startupState.FontSize, 14, 6, 144).ToString(System.Globalization.CultureInfo.CurrentCulture);
        // A colour must be # followed by six hex digits. A null or malformed value becomes the
        // default colour.
        ColorHexInput.Text = Regex.IsMatch(startupState.Color ?? "", "^#[0-9a-fA-F]{6}$") ? startupState.Color : "#17233B";
        // When no preset's Tag matches the hex text, the preset list has no selection while the
        // hex box still holds the colour.
        ColorInput.SelectedItem = ColorInput.Items.Cast<ComboBoxItem>().FirstOrDefault(c => Equals(c.Tag, ColorHexInput.Text));
        SearchInput.Text = startupState.Search?.Length <= 2000 ? startupState.Search : "";
        // Out-of-range saved indices are clamped into 0 to 2 instead of leaving the list without a
        // valid selection.
        InsertPosition.SelectedIndex = Math.Clamp(startupState.InsertPosition, 0, 2);
        BlankPageCount.Text = Math.Clamp(startupState.BlankPages, 1, 100).ToString();
        RotateAllPages.IsChecked = startupState.RotateAll;
        OcrLanguageInput.SelectedIndex = Math.Clamp(startupState.OcrLanguage, 0, 2);
        OcrAllPages.IsChecked = startupState.OcrAllPages;
        OcrIncludeText.IsChecked = startupState.OcrIncludeText;
        OcrPageRangeInput.Text = startupState.OcrPageRange?.Length <= 2000 ? startupState.OcrPageRange : "";
        // A saved stamp, signature or coded text is reselected only if an item with that id is
        // still in its library.
        if (startupState.Stamp is { } restoredStamp && stampLibrary.Items.FirstOrDefault(s => s.Id == restoredStamp) is { } stamp)
            StampChoice.SelectedItem = stamp;
        if (startupState.Signature is { } restoredSignature && signatureLibrary.Items.FirstOrDefault(s => s.Id == restoredSignature) is { } signature)
            SignatureChoice.SelectedItem = signature;
        if (startupState.CodedText is { } restoredText && codedTextLibrary.Items.FirstOrDefault(t => t.Id == restoredText) is { } text)
            CodedTextChoice.SelectedItem = text;
        syncing = false;
    }
    /// <summary>Reopens the previous document and reading position.</summary>
    public async Task RestoreSessionAsync(string? explicitFile = null)
    {
        // The saved path goes through RestorePath, matching CaptureClientState, which stores it
        // with StorePath.
        string? restoredFile = ApplicationStorage.Current.RestorePath(startupState.LastFile);
        string? file = explicitFile ?? restoredFile;
        if (!string.IsNullOrWhiteSpace(file) && File.Exists(file))
        {
            await OpenPathAsync(file);
            if (workspace.PageCount > 0)
            {
                // Zoom, page and scroll are restored only when no file was given, or when the
                // given file resolves to the restored path, compared without regard to case. Any
                // other file opens with its own defaults.
                if (explicitFile is null || string.Equals(Path.GetFullPath(file), restoredFile, StringComparison.OrdinalIgnoreCase))
                {
                    await ZoomAsync(Finite(startupState.Zoom, 1, MinimumZoom, MaximumZoom));
                    await GoToAsync(Math.Clamp(startupState.Page, 0, workspace.PageCount - 1));
                    // Layout is forced before scrolling so the extents reflect the new zoom and
                    // page, not the previous ones.
                    UpdateLayout();
                    // Offsets are clamped only below, at zero. The scroll viewer limits the upper
                    // end.
                    DocumentScroll.ScrollToHorizontalOffset(Finite(startupState.HorizontalOffset, 0, 0, double.MaxValue));
                    DocumentScroll.ScrollToVerticalOffset(Finite(startupState.VerticalOffset, 0, 0, double.MaxValue));
                }
            }
        }
        // Yielding at Background priority lets pending layout finish before the tools panel offset
        // is applied.
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
        ToolsScroll.ScrollToVerticalOffset(Finite(startupState.ToolsOffset, 0, 0, double.MaxValue));
        RequestThumbnails();
    }
    private ClientState CaptureClientState()
    {
        // When the window is maximized or minimized, RestoreBounds supplies the normal-window
        // size, so the saved size is not the maximized size.
        var window = WindowState != WindowState.Normal && !RestoreBounds.IsEmpty ? RestoreBounds
            : new Rect(double.IsFinite(Left) ? Left : 0, double.IsFinite(Top) ? Top : 0, Width, Height);
        var snapshot = fullScreen?.Layout;
        // In full screen, the layout snapshot replaces the live window and panel values, since
        // full screen changes both.
        if (snapshot is not null) window = new(snapshot.Left ?? 0, snapshot.Top ?? 0, snapshot.Width, snapshot.Height);
        return new ClientState
        {
            Width = window.Width, Height = window.Height,
            Left = snapshot?.Left ?? (double.IsFinite(Left) ? window.Left : null),
            Top = snapshot?.Top ?? (double.IsFinite(Top) ? window.Top : null),
            Maximized = snapshot?.Maximized ?? WindowState == WindowState.Maximized,
            ToolsVisible = snapshot?.ToolsVisible ?? ToolsPanel.Visibility == Visibility.Visible,
            ToolsWidth = snapshot?.ToolsWidth ?? (ToolsPanel.Visibility == Visibility.Visible ? ToolsColumn.Width.Value : lastToolsWidth),
            ThumbnailsVisible = snapshot?.ThumbnailsVisible ?? ThumbnailsPanel.Visibility == Visibility.Visible,
            ThumbnailsWidth = snapshot?.ThumbnailsWidth ?? (ThumbnailsPanel.Visibility == Visibility.Visible ? ThumbnailsColumn.Width.Value : lastThumbnailsWidth),
            Expanded = SectionNames.ToDictionary(name => name, name => ((Expander)FindName(name)).IsExpanded),
            Font = FontInput.SelectedItem as string ?? "Arial",
            FontSize = double.TryParse(FontSizeInput.Text, out var size) ? Finite(size, 14, 6, 144) : 14,
            Color = ColorHexInput.Text,
            Search = SearchInput.Text,
            LastFile = ApplicationStorage.Current.StorePath(CurrentDocumentPath),
            Page = pageIndex,
            Zoom = zoom,
            RecentFiles = [.. recentFiles.Select(ApplicationStorage.Current.StorePath)],
            HorizontalOffset = DocumentScroll.HorizontalOffset,
            VerticalOffset = DocumentScroll.VerticalOffset,
            ToolsOffset = ToolsScroll.VerticalOffset,
            OcrLanguage = OcrLanguageInput.SelectedIndex,
            OcrAllPages = OcrAllPages.IsChecked == true,
            OcrIncludeText = OcrIncludeText.IsChecked == true,
            OcrPageRange = OcrPageRangeInput.Text,
            InsertPosition = InsertPosition.SelectedIndex,
            BlankPages = int.TryParse(BlankPageCount.Text, out var blanks) ? Math.Clamp(blanks, 1, 100) : 1,
            RotateAll = RotateAllPages.IsChecked == true,
            Stamp = (StampChoice.SelectedItem as StampDefinition)?.Id,
            Signature = (SignatureChoice.SelectedItem as StampDefinition)?.Id,
            SigningClientPath = signingClientPath,
            CodedText = (CodedTextChoice.SelectedItem as CodedText)?.Id,
            AutomaticUpdates = automaticUpdates,
            FinalizationDpi = finalizationQuality.Dpi,
            LinkSecurity = linkSecurity,
            LastTool = lastTool,
            ToolSection = toolPanelOverride?.Name,
            ShowAllTools = showAllTools
        };
    }
    /// <summary>
    /// Nothing is saved when there is no state path.
    /// </summary>
    private void SaveClientState()
    {
        if (statePath is not null) CaptureClientState().Save(statePath);
    }

    private void InitializeSignatureLibrary()
    {
        // A library that fails to load leaves the window usable and reports the error in the
        // status bar.
        try { signatureLibrary.Load(); RefreshSignatureChoice(); }
        catch (Exception ex) { StatusLabel.Text = "Libreria firme non disponibile: " + ex.Message; }
    }
    private void RefreshSignatureChoice(Guid? id = null)
    {
        SignatureChoice.ItemsSource = signatureLibrary.Items.ToArray();
        // The requested id is reselected when present. Otherwise the first signature is selected,
        // or nothing if the library is empty.
        SignatureChoice.SelectedItem = signatureLibrary.Items.FirstOrDefault(s => id is { } selected && s.Id == selected)
            ?? signatureLibrary.Items.FirstOrDefault();
        UpdateControls();
    }
    private void SignatureChoice_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Changes raised before the window finishes initializing are ignored.
        if (!IsInitialized) return;
        // A signature already armed for placement follows the new choice. An armed stamp that is
        // not a signature is left unchanged.
        if (pendingStamp?.IsSignature == true) pendingStamp = SignatureChoice.SelectedItem as StampDefinition;
        UpdateControls();
    }
    private void ManageSignatures_Click(object sender, RoutedEventArgs e)
    {
        if (busy || !CommitInlineText()) return;
        CancelDrag();
        var manager = new StampManagerDialog(signatureLibrary, SignatureChoice.SelectedItem as StampDefinition) { Owner = this };
        manager.ShowDialog();
        // After the modal manager closes, the list is rebuilt and the manager's chosen signature
        // is selected when it still exists.
        RefreshSignatureChoice(manager.Selected?.Id);
    }
    private void PlaceSignature_Click(object sender, RoutedEventArgs e)
    {
        if (busy || workspace.PageCount == 0 || SignatureChoice.SelectedItem is not StampDefinition signature || !CommitInlineText()) return;
        if (restriction is not null) { MessageBox.Show(this, restriction, "Pagina in sola lettura"); return; }
        StopEraser(); StopTable();
        // Placing only arms the signature as the pending stamp and clears other modes. The
        // signature itself is inserted by a later click on the page.
        pendingStamp = signature; pendingCodedText = null; selectedId = null; textMode = selectMode = false;
        ClearTextSelection(); RememberTool(DocumentTool.Signature); DrawAdditions(); UpdateControls();
        StatusLabel.Text = $"Firma «{signature.Name}» · Fai clic sulla pagina per inserirla · Esc per annullare";
    }

    // A placed signature is part of the document. Open the saved signer in edit
    // mode and update that exact instance without changing the reusable library.
    private void EditPlacedSignature(TextAddition item)
    {
        // The width is converted from points to millimetres at 72 points and 25.4 mm per inch, so
        // 144 pt becomes 50.8 mm.
        var template = item.Stamp with { WidthMm = item.StampWidth * 25.4 / 72 };
        var dialog = new SignatureDialog(template) { Owner = this, Title = "Modifica questa firma nel documento" };
        if (dialog.ShowDialog() != true || dialog.Result is not { } updated) return;
        try
        {
            // The reverse conversion turns 50.8 mm back into 144 pt, and the placed item's text
            // and colour follow the edited signature.
            workspace.Update(item with { Stamp = updated, Text = updated.DisplayText,
                StampWidth = updated.WidthMm * 72 / 25.4, Color = updated.Color });
            SyncStyle(); AfterEdit();
        }
        catch (Exception ex) { ShowError(ex); }
    }
}
