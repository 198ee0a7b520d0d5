/*
 * Handles the reader's page interactions: finalizing and saving, page navigation, zoom, switching
 * between text insertion, word selection and reading, mouse gestures on the page canvas, copying,
 * search, printing and file drop. A mouse press goes from Page_Click to HandlePagePoint, which
 * dispatches by the active tool. Page_MouseMove and Page_MouseUp check the pending gestures in a
 * fixed order: rotation, then table, then eraser, then word selection or dragging a placed
 * addition. Almost every action first calls CommitInlineText and stops if it fails, so an open
 * inline editor is settled before shared state such as selectedId, the word selection or dragItem
 * changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using PdfSharp.Drawing;
using WinRT;

namespace Melbera.Reader;

public partial class MainWindow : Window
{
    /// <summary>
    /// Cleared on every tool switch and whenever a placed box is selected.
    /// </summary>
    private string? pendingCodedText;
    private bool eraserMode;
    /// <summary>
    /// Set while an eraser drag is in progress; the move and up handlers test it to route events to
    /// the eraser.
    /// </summary>
    private Point? eraserStart;
    private Rect? eraserArea;
    /// <summary>
    /// Open inline editor. DeleteText_Click uses inlineOriginal to find the item it edits, which is
    /// null for new text.
    /// </summary>
    private TextBox? inlineEditor;
    private TextAddition? inlineOriginal;
    /// <summary>
    /// One-shot flag: HandlePagePoint reads it and resets it on the next page click.
    /// </summary>
    private bool preserveInlineSelectionOnPageClick;
    /// <summary>
    /// Passed with each page bitmap request in GoToAsync.
    /// </summary>
    private int viewEpoch;
    private bool navigationDisposed;
    private double textInsertionAngle;
    /// <summary>
    /// Non-null only during a rotation gesture; it takes priority over all other gestures in the
    /// move and up handlers.
    /// </summary>
    private (TextAddition Item, Size Raw, Size Bounds, RotationGesture Gesture)? rotationDrag;
    private Border? rotationHandle;
    private Size rotationHandleRaw;
    private StampDefinition? pendingStamp;
    private bool tableMode;
    /// <summary>
    /// Set while a table rectangle is being dragged; mouse up finishes it and copies the table.
    /// </summary>
    private Point? tableStart;
    /// <summary>
    /// Guards, applies the style, asks for quality given every page size, then asks for a
    /// destination named "&lt;name&gt; - finalizzato.pdf" in the current folder. It rejects non-PDF
    /// names and needs an extra warning for the original path before saving.
    /// </summary>
    private async void Finalize_Click(object sender, RoutedEventArgs e)
    {
        if (busy || !workspace.CanEditPages || !CommitInlineText())
        {
            return;
        }

        ApplyStyle();
        var qualityDialog = new FinalizationQualityDialog(Enumerable.Range(0, workspace.PageCount).Select(workspace.PageSize), finalizationQuality)
        {
            Owner = this
        };
        if (qualityDialog.ShowDialog() != true)
        {
            return;
        }

        var currentPath = CurrentDocumentPath;
        var dialog = new SaveFileDialog
        {
            Title = $"Salva e Finalizza · {qualityDialog.Quality.Dpi} DPI",
            Filter = "Documenti PDF (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = Path.GetFileNameWithoutExtension(currentPath) + " - finalizzato.pdf",
            InitialDirectory = Path.GetDirectoryName(currentPath)
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // AddExtension appends ".pdf" only when no extension is typed, so a name such as "x.txt"
        // would still get through without this check.
        if (!Path.GetExtension(dialog.FileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, "Scegli un file .pdf per salvare il documento finalizzato.", AppInfo.Title);
            return;
        }

        // Full paths let relative or differently written names for the same file match; the
        // comparison ignores case, as Windows file names do.
        if (string.Equals(Path.GetFullPath(dialog.FileName), Path.GetFullPath(currentPath), StringComparison.OrdinalIgnoreCase))
        {
            var overwriteChoice = MessageBox.Show(
                this,
                "Vuoi finalizzare il PDF originale? Ogni pagina diventerà un’immagine: testo non più selezionabile né ricercabile, copia e modifica disabilitate. " +
                "La cronologia Annulla/Ripeti sarà azzerata. Per conservare la versione modificabile, annulla e scegli un nome diverso.",
                "Finalizza il documento originale",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (overwriteChoice != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // The chosen quality is stored only after every confirmation, so cancelling at any step
        // keeps the previous choice.
        finalizationQuality = qualityDialog.Quality;
        await SaveFinalizedAsync(dialog.FileName);
    }

    /// <summary>
    /// Repeats the busy, edit and commit guards because it is a separate entry point, then
    /// finalizes inside RunAsync and resets the selection and word state for the rewritten pages.
    /// </summary>
    private async Task SaveFinalizedAsync(string destination)
    {
        if (busy || !workspace.CanEditPages || !CommitInlineText())
        {
            return;
        }

        ApplyStyle();
        await RunAsync(async () =>
        {
            await FinalizeDocumentAsync(destination);
            // Read after finalization so the message reflects the permissions of the document just
            // written.
            var restricted = !workspace.AllowsContentCopy;
            selectedId = null;
            ClearPageDetails();
            ClearTextSelection();
            DrawAdditions();
            UpdateControls();
            StatusLabel.Text = restricted
                ? "Documento finalizzato e salvato · copia e modifica disabilitate"
                : "Documento finalizzato e salvato · nessun testo modificabile";
        });
    }

    private async void Copy_Click(object sender, RoutedEventArgs e) => await SaveAsync(copy: true);

    /// <summary>
    /// An index outside 0..PageCount-1, or a failed commit, returns silently. The target bitmap is
    /// loaded before pageIndex changes, and the view is reset and scrolled to the new page.
    /// </summary>
    private async Task GoToAsync(int index)
    {
        if (busy || index < 0 || index >= workspace.PageCount)
        {
            return;
        }

        if (!CommitInlineText())
        {
            return;
        }

        // Going from page 3 to page 7 sets the prefetch direction to +1; re-showing the same page
        // keeps the previous direction.
        if (index != pageIndex)
        {
            pagePrefetchDirection = Math.Sign(index - pageIndex);
        }
        await RunCoreAsync(async () =>
        {
            await SuspendScrollCoreAsync(false);
            await PageBitmapAsync(index, viewEpoch);
            ClearPageDetails();
            pageIndex = index;
            selectedId = null;
            ClearTextSelection();
            ClearTableSelection();
            // Any retained preview surface for the target page is removed from the page stack
            // before EnsurePageStrip rebuilds the strip.
            if (previews.Remove(index, out var retainedPreview))
            {
                DocumentPages.Children.Remove(retainedPreview.Surface);
            }
            EnsurePageStrip();
            DocumentScroll.ScrollToVerticalOffset(PageScrollTop(index));
            await RenderAsync();
        }, false, true);
    }

    private async void Previous_Click(object sender, RoutedEventArgs e) => await GoToAsync(pageIndex - 1);

    private async void Next_Click(object sender, RoutedEventArgs e) => await GoToAsync(pageIndex + 1);

    /// <summary>
    /// The box is 1-based: typing 5 goes to index 4. Non-numeric text is ignored, but the controls
    /// are still refreshed and focus returns to the document.
    /// </summary>
    private async void PageInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        e.Handled = true;
        if (int.TryParse(PageInput.Text, out var page))
        {
            await GoToAsync(page - 1);
        }
        UpdateControls();
        DocumentScroll.Focus();
    }

    private async Task ZoomAsync(double value)
    {
        // Stops any wheel zoom first so the explicit value is not overridden by it.
        StopWheelZoom();
        await ZoomAtAsync(value);
    }

    /// <summary>
    /// Zoom steps by a factor of 1.2: from 1.0, zoom out gives about 0.833 and zoom in gives 1.2.
    /// </summary>
    private async void ZoomOut_Click(object sender, RoutedEventArgs e) => await ZoomAsync(zoom / 1.2);

    private async void ZoomIn_Click(object sender, RoutedEventArgs e) => await ZoomAsync(zoom * 1.2);

    private async void Zoom100_Click(object sender, RoutedEventArgs e) => await ZoomAsync(1);

    private async void Fit_Click(object sender, RoutedEventArgs e)
    {
        if (workspace.PageCount > 0)
        {
            // Fits the current page width with a 75-pixel margin: a 1075-wide view and an 800-wide
            // page give zoom 1.25.
            await ZoomAsync((DocumentScroll.ActualWidth - 75) / workspace.PageSize(pageIndex).Width);
        }
    }

    /// <summary>
    /// Toggles text insertion. It refuses on a read-only page and turns off the eraser, table,
    /// selection and pending stamp so only one tool is active.
    /// </summary>
    private void TextMode_Click(object sender, RoutedEventArgs e)
    {
        if (busy || workspace.PageCount == 0 || !CommitInlineText())
        {
            return;
        }
        if (restriction is not null)
        {
            MessageBox.Show(this, restriction, "Pagina in sola lettura");
            return;
        }
        StopEraser();
        StopTable();
        textMode = !textMode;
        pendingCodedText = null;
        selectedId = null;
        selectMode = false;
        pendingStamp = null;
        ClearTextSelection();
        SyncTextAngle(textInsertionAngle);
        RememberTool(textMode ? DocumentTool.Text : DocumentTool.Reading);
        DrawAdditions();
        UpdateControls();
        StatusLabel.Text = textMode ? "Fai clic su un punto vuoto per inserire testo · Esc per uscire" : "Modalità lettura";
    }

    /// <summary>
    /// The copy permission is checked before the busy guard, so a protected PDF always gets the
    /// message. Words load only when the mode turns on, and the status text depends on whether any
    /// were found.
    /// </summary>
    private async void SelectMode_Click(object sender, RoutedEventArgs e)
    {
        if (!workspace.AllowsContentCopy)
        {
            StatusLabel.Text = "Il PDF non consente la copia o l’estrazione dei contenuti.";
            return;
        }

        if (busy || !CommitInlineText())
        {
            return;
        }
        StopEraser();
        StopTable();
        selectMode = !selectMode;
        textMode = false;
        pendingStamp = null;
        pendingCodedText = null;
        selectedId = null;
        ClearTextSelection();
        RememberTool(selectMode ? DocumentTool.SelectText : DocumentTool.Reading);
        if (selectMode)
        {
            await RunAsync(LoadWordsAsync);
        }
        DrawAdditions();
        UpdateControls();
        StatusLabel.Text = !selectMode
            ? "Modalità lettura"
            : pageWords.Count == 0
                ? "Nessun testo estraibile su questa pagina. Per le scansioni serve OCR."
                : "Trascina sulle parole per selezionare · Ctrl+C per copiare";
    }

    private void Page_Click(object sender, MouseButtonEventArgs e)
    {
        if (busy || workspace.PageCount == 0)
        {
            return;
        }
        HandlePagePoint(e.GetPosition(TextCanvas), e);
    }

    /// <summary>
    /// Dispatches a page press by mode. The order is: commit the editor, eraser, table, hit on a
    /// placed box, kept selection, word selection, pending stamp, and finally new text when text
    /// mode is on.
    /// </summary>
    private void HandlePagePoint(Point point, MouseButtonEventArgs e)
    {
        if (navigationDisposed || HandMode)
        {
            return;
        }
        e.Handled = true;
        // Captured before CommitInlineText, because committing closes the editor and would lose
        // the fact that one was open.
        var keepSelection = preserveInlineSelectionOnPageClick || inlineEditor is not null;
        preserveInlineSelectionOnPageClick = false;
        if (!CommitInlineText())
        {
            e.Handled = true;
            return;
        }
        if (eraserMode)
        {
            BeginEraserSelection(point);
            return;
        }
        if (tableMode)
        {
            BeginTableSelection(point);
            return;
        }

        // Hit test in screen units, padded 3 pixels on each side; the last matching item wins. An
        // item at X=100 and 40 points wide, at Scale 1.5, spans 147 to 213.
        var hit = workspace.Additions.LastOrDefault(item =>
            item.Page == pageIndex &&
            new Rect(
                item.X * Scale - 3,
                item.Y * Scale - 3,
                TextAdditionRendering.Measure(item).Width * Scale + 6,
                TextAdditionRendering.Measure(item).Height * Scale + 6).Contains(point));
        if (hit is not null && !selectMode)
        {
            StartBoxInteraction(hit.Id, e);
            return;
        }
        // A click on empty space right after closing an editor keeps the box selected instead of
        // starting new text.
        if (keepSelection && Selected is not null)
        {
            TextCanvas.Focus();
            DrawAdditions();
            UpdateControls();
            return;
        }

        TextCanvas.Focus();
        selectedId = null;
        SyncTextAngle(textInsertionAngle);
        if (selectMode)
        {
            // closeOnly rejects words more than 20 page units away, so a press far from any text
            // starts no selection.
            selectionStart = selectionEnd = WordAt(point, closeOnly: true);
            // Selection tracking starts only if the button is still held; a press already released
            // selects just the hit word.
            selecting = selectionStart >= 0 && Mouse.LeftButton == MouseButtonState.Pressed;
            if (selecting)
            {
                TextCanvas.CaptureMouse();
            }
            DrawAdditions();
            UpdateControls();
            e.Handled = true;
            return;
        }

        ClearTextSelection();
        // A pending stamp takes precedence over text insertion.
        if (pendingStamp is not null)
        {
            PlaceStampAt(point);
            return;
        }
        if (!textMode)
        {
            DrawAdditions();
            UpdateControls();
            return;
        }
        if (restriction is not null)
        {
            MessageBox.Show(this, restriction, "Pagina in sola lettura");
            return;
        }
        try
        {
            e.Handled = true;
            BeginInlineText(point, null);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// Selects the box, leaves text and select modes, and reveals the object tools. A double click
    /// opens the editor; otherwise, on an editable page with the button held, it arms a drag with
    /// mouse capture.
    /// </summary>
    private void StartBoxInteraction(Guid id, MouseButtonEventArgs e)
    {
        if (busy || navigationDisposed)
        {
            return;
        }
        if (!CommitInlineText())
        {
            return;
        }
        e.Handled = true;
        TextCanvas.Focus();
        ClearTextSelection();
        selectedId = id;
        StopTable();
        textMode = selectMode = false;
        pendingStamp = null;
        pendingCodedText = null;
        SyncStyle();
        DrawAdditions();
        UpdateControls();
        RevealObjectTools();
        if (e.ClickCount == 2)
        {
            EditSelectedText();
            return;
        }
        if (restriction is not null || Mouse.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }
        // Layout is updated after the redraw so the positions read next match the new visuals.
        UpdateLayout();
        dragItem = Selected;
        dragStart = e.GetPosition(TextCanvas);
        // Starts at the stored position so a click with no movement commits nothing different.
        dragPosition = new Point(dragItem!.X, dragItem.Y);
        dragged = false;
        TextCanvas.CaptureMouse();
    }

    /// <summary>
    /// Gestures are checked in priority order. The word selection extends only when the word under
    /// the pointer changes, which avoids a redraw on every move.
    /// </summary>
    private void Page_MouseMove(object sender, MouseEventArgs e)
    {
        var point = e.GetPosition(TextCanvas);
        if (rotationDrag.HasValue)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                PreviewRotationDrag(point);
            }
            e.Handled = true;
            return;
        }
        if (tableStart.HasValue)
        {
            UpdateTableSelection(point);
            e.Handled = true;
            return;
        }
        if (eraserStart.HasValue)
        {
            UpdateEraserSelection(point);
            e.Handled = true;
            return;
        }
        if (selecting)
        {
            var word = WordAt(point, closeOnly: false);
            if (word >= 0 && word != selectionEnd)
            {
                selectionEnd = word;
                DrawAdditions();
                UpdateControls();
            }
        }
        if (dragItem is null || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var dx = point.X - dragStart.X;
        var dy = point.Y - dragStart.Y;
        // A 4-pixel Manhattan threshold keeps small jitter during a click from being treated as a
        // drag.
        if (!dragged && Math.Abs(dx) + Math.Abs(dy) < 4)
        {
            return;
        }
        dragged = true;
        var size = TextAdditionRendering.Measure(dragItem);
        var pageSize = workspace.PageSize(pageIndex);
        // PageSize is converted from 96-per-inch units to points by 72/96. An 816-wide page is 612
        // points, so a 100-point-wide item gets X clamped to 0..512. The outer Max keeps the bound
        // at 0 when the item is larger than the page.
        dragPosition = new Point(
            Math.Clamp(dragItem.X + dx / Scale, 0, Math.Max(0, pageSize.Width * 72 / 96 - size.Width)),
            Math.Clamp(dragItem.Y + dy / Scale, 0, Math.Max(0, pageSize.Height * 72 / 96 - size.Height)));
        // Only the visual box and rotation handle move here; the workspace is updated once on
        // mouse up.
        var box = TextCanvas.Children.OfType<Border>().FirstOrDefault(b => Equals(b.Tag, dragItem.Id));
        if (box is not null)
        {
            Canvas.SetLeft(box, dragPosition.X * Scale - 3);
            Canvas.SetTop(box, dragPosition.Y * Scale - 3);
        }
        if (rotationHandle is not null)
        {
            PositionRotationHandle(dragItem with { X = dragPosition.X, Y = dragPosition.Y }, rotationHandleRaw, size);
        }
    }

    /// <summary>
    /// Finishes whichever gesture is pending. For a drag it reads dragItem and dragged before
    /// clearing them, and stores the new position as one workspace update.
    /// </summary>
    private async void Page_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (rotationDrag.HasValue)
        {
            e.Handled = true;
            FinishRotationDrag(e.GetPosition(TextCanvas));
            return;
        }
        if (tableStart.HasValue)
        {
            e.Handled = true;
            FinishTableSelection(e.GetPosition(TextCanvas));
            // A finished table rectangle is copied immediately.
            await CopyTableAsync();
            return;
        }
        if (eraserStart.HasValue)
        {
            FinishEraserSelection(e.GetPosition(TextCanvas));
            e.Handled = true;
            return;
        }

        var item = dragItem;
        var moved = dragged;
        dragItem = null;
        selecting = false;
        TextCanvas.ReleaseMouseCapture();
        if (item is not null && moved)
        {
            try
            {
                workspace.Update(item with { X = dragPosition.X, Y = dragPosition.Y });
                AfterEdit();
            }
            catch (Exception ex)
            {
                ShowError(ex);
                // On failure the additions are redrawn so the box returns to its stored position.
                DrawAdditions();
            }
        }
        RequestVisiblePages();
    }

    /// <summary>
    /// redraw is computed before the fields are cleared. ClearRotationDrag is first in the
    /// expression, so it always runs despite the short-circuit.
    /// </summary>
    private void CancelDrag()
    {
        if (tableStart.HasValue)
        {
            ClearTableSelection();
        }
        var redraw = ClearRotationDrag() || dragItem is not null || eraserArea.HasValue;
        dragItem = null;
        selecting = false;
        CancelEraserSelection();
        if (TextCanvas.IsMouseCaptured)
        {
            TextCanvas.ReleaseMouseCapture();
        }
        if (redraw)
        {
            DrawAdditions();
        }
    }

    /// <summary>
    /// Losing capture aborts each pending gesture separately, redrawing only what changed; the word
    /// selection stops extending.
    /// </summary>
    private void Page_LostCapture(object sender, MouseEventArgs e)
    {
        if (tableStart.HasValue)
        {
            ClearTableSelection();
            DrawAdditions();
            UpdateControls();
        }
        if (eraserStart.HasValue)
        {
            CancelEraserSelection();
            DrawAdditions();
            UpdateControls();
        }
        if (ClearRotationDrag() || dragItem is not null)
        {
            dragItem = null;
            DrawAdditions();
        }
        selecting = false;
    }

    /// <summary>
    /// Stamps open the stamp editor; text items open the inline editor at the item's scaled
    /// position.
    /// </summary>
    private void EditSelectedText()
    {
        if (!CommitInlineText() || busy)
        {
            return;
        }
        var item = Selected;
        if (item is null || restriction is not null)
        {
            return;
        }
        if (item.Stamp is not null)
        {
            EditPlacedStamp(item);
            return;
        }
        try
        {
            BeginInlineText(new Point(item.X * Scale, item.Y * Scale), item);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private void EditText_Click(object sender, RoutedEventArgs e) => EditSelectedText();

    private void DeleteText_Click(object sender, RoutedEventArgs e)
    {
        if (busy || restriction is not null)
        {
            return;
        }
        try
        {
            // With an editor open, the target is the item being edited, which is null for unsaved
            // new text, so only the editor is removed.
            Guid? id = inlineEditor is not null ? inlineOriginal?.Id : selectedId;
            RemoveInlineEditor();
            if (id is Guid value)
            {
                workspace.Delete(value);
            }
            selectedId = null;
            AfterEdit();
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private async void Undo_Click(object sender, RoutedEventArgs e) => await ChangeHistoryAsync(false);

    private async void Redo_Click(object sender, RoutedEventArgs e) => await ChangeHistoryAsync(true);

    /// <summary>
    /// Also discards the loaded words, so select mode must load them again.
    /// </summary>
    private void ClearTextSelection()
    {
        selectionStart = selectionEnd = -1;
        pageWords = Array.Empty<PdfWord>();
        selecting = false;
    }

    /// <summary>
    /// Returns the index of the word nearest to the point, with the point converted to page units
    /// by dividing by zoom. The distance is the squared gap to the word rectangle and is zero
    /// inside it. Ties keep the earlier word. An empty word list gives -1.
    /// </summary>
    private int WordAt(Point point, bool closeOnly)
    {
        point = new Point(point.X / zoom, point.Y / zoom);
        var best = -1;
        var bestDistance = double.MaxValue;
        for (var i = 0; i < pageWords.Count; i++)
        {
            var bounds = pageWords[i].Bounds;
            var dx = Math.Max(bounds.Left - point.X, Math.Max(0, point.X - bounds.Right));
            var dy = Math.Max(bounds.Top - point.Y, Math.Max(0, point.Y - bounds.Bottom));
            var distance = dx * dx + dy * dy;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }
        // 400 is 20 squared, so closeOnly accepts words within 20 page units.
        return closeOnly && bestDistance > 400 ? -1 : best;
    }

    private void CopyText_Click(object sender, RoutedEventArgs e)
    {
        if (!workspace.AllowsContentCopy)
        {
            StatusLabel.Text = "Il PDF non consente la copia o l’estrazione dei contenuti.";
            return;
        }
        try
        {
            // A selected placed box's text takes precedence over the word selection.
            var text = Selected?.Text;
            if (text is null && selectionStart >= 0 && selectionEnd >= 0)
            {
                // Works in either drag direction: start 7 and end 4 skip four words and take four.
                text = string.Join(" ", pageWords
                    .Skip(Math.Min(selectionStart, selectionEnd))
                    .Take(Math.Abs(selectionEnd - selectionStart) + 1)
                    .Select(w => w.Text));
            }
            if (!string.IsNullOrEmpty(text))
            {
                Clipboard.SetText(text);
                StatusLabel.Text = "Testo copiato negli appunti";
            }
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private void InvalidateSearch()
    {
        // Called before each new search so stale hits are never shown.
        hits = Array.Empty<SearchHit>();
        hitIndex = -1;
        SearchLabel.Text = "";
    }

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        if (busy || workspace.PageCount == 0 || string.IsNullOrWhiteSpace(SearchInput.Text))
        {
            return;
        }
        if (!CommitInlineText())
        {
            return;
        }
        InvalidateSearch();
        await RunAsync(async () =>
        {
            hits = await workspace.SearchAsync(SearchInput.Text.Trim(), page =>
            {
                StatusLabel.Text = $"Ricerca · Pagina {page}/{workspace.PageCount}";
            });
            SearchLabel.Text = hits.Count == 0 ? "Nessun risultato" : $"{hits.Count} risultati";
        });
        // The first hit is shown after RunAsync has completed.
        if (hits.Count > 0)
        {
            await ShowHitAsync(0);
        }
    }

    /// <summary>
    /// Wraps the index in both directions: with 5 hits, -1 becomes 4 and 5 becomes 0. Navigation
    /// runs first because GoToAsync clears the selection, which is set afterwards.
    /// </summary>
    private async Task ShowHitAsync(int index)
    {
        if (busy || hits.Count == 0)
        {
            return;
        }
        hitIndex = (index + hits.Count) % hits.Count;
        var hit = hits[hitIndex];
        await GoToAsync(hit.Page);
        await RunAsync(async () =>
        {
            if (hit.IsAddition)
            {
                selectedId = hit.AdditionId;
                SyncStyle();
            }
            else
            {
                await LoadWordsAsync();
                selectionStart = hit.Start;
                selectionEnd = hit.Start + hit.Length - 1;
            }
            DrawAdditions();
            // Scrolls to the selected box or the first matched word, 100 units above it and never
            // above the top.
            var offset = Selected is { } selected
                ? selected.Y * Scale
                : selectionStart >= 0 && selectionStart < pageWords.Count
                    ? pageWords[selectionStart].Bounds.Y * zoom
                    : 0;
            DocumentScroll.ScrollToVerticalOffset(Math.Max(0, PageScrollTop(hit.Page) + offset - 100));
            SearchLabel.Text = $"{hitIndex + 1} / {hits.Count}";
            // Newlines are replaced so the preview fits on the single-line status bar.
            StatusLabel.Text = $"Risultato a pagina {hit.Page + 1} · {hit.Preview.Replace('\n', ' ')}";
        });
    }

    private async void PreviousHit_Click(object sender, RoutedEventArgs e) => await ShowHitAsync(hitIndex - 1);

    private async void NextHit_Click(object sender, RoutedEventArgs e) => await ShowHitAsync(hitIndex + 1);

    private void SearchInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Enter runs the same handler as the search button.
            Search_Click(sender, e);
        }
    }

    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        if (busy || workspace.PageCount == 0)
        {
            return;
        }
        if (!CommitInlineText())
        {
            return;
        }
        ApplyStyle();
        await RunAsync(async () =>
        {
            await SuspendScrollAsync();
            // The preview renders workspace.BuildOutput, so it includes the additions; the raster
            // is disposed when the preview closes.
            using var raster = await PdfRasterDocument.OpenAsync(workspace.BuildOutput());
            // The wait cursor is cleared before the print preview opens.
            Mouse.OverrideCursor = null;
            var printPreview = new PrintPreviewWindow(raster, Path.GetFileName(CurrentDocumentPath), pageIndex) { Owner = this };
            printPreview.ShowDialog();
            StatusLabel.Text = printPreview.Printed ? "Documento inviato alla stampante" : "Stampa annullata";
        });
    }

    private async void Window_Drop(object sender, DragEventArgs e)
    {
        // When several files are dropped, only the first is opened.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length != 0)
        {
            await OpenPathAsync(files[0]);
        }
    }
}
