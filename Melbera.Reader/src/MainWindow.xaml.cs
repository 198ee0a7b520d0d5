/*
 * Builds the document's right-click menu from scratch each time it opens, and holds the handlers
 * that menu reaches: electronic signing, email composition, the rectangular eraser tool and PDF/A
 * or standard PDF export. Rebuilding on every open means each item's enabled and checked flags are
 * a snapshot of busy, restriction, copy permission and the toolbar buttons' IsEnabled at that
 * moment. The eraser runs in stages: a drag records eraserStart and eraserArea in page points,
 * DrawEraserSelection overlays that area on TextCanvas, and ApplyEraserAsync erases it through the
 * workspace and re-renders while keeping the scroll position. Most handlers return early when busy
 * or when CommitInlineText fails, so a pending inline edit is committed before any action runs.
 */
using Microsoft.Win32;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

#pragma warning disable IL2026, IL2075, IL3050

namespace Melbera.Reader;

public partial class MainWindow : Window
{
    private async void Document_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Returning before Handled is set lets the inline editor's own text-box menu open; a
        // right-click anywhere else is suppressed below and replaced by DocumentToolsMenu.
        if (inlineEditor != null && IsWithin(e.OriginalSource as DependencyObject, inlineEditor)) return;
        e.Handled = true;
        // Handled is already true, so in these cases no menu appears at all: not while busy, not
        // after navigation teardown, and not when the pending inline text cannot be committed.
        if (busy || navigationDisposed || !CommitInlineText()) return;
        try
        {
            // A rotation, addition move, table or eraser drag still in progress is abandoned
            // before the menu opens.
            if (rotationDrag.HasValue || dragItem != null || tableStart.HasValue || eraserStart.HasValue) CancelDrag();
            // CursorLeft is negative when the menu is opened from the keyboard, so pointer
            // hit-testing is skipped and the menu is centred instead.
            if (e.CursorLeft >= 0 && scrollLayout != null)
            {
                // The page under the pointer is activated first, so pageIndex and TextCanvas
                // coordinates refer to the clicked page during the hit-test below.
                var position = Mouse.GetPosition(DocumentPages); var target = scrollLayout.PageAt(position.Y);
                if (target != pageIndex) await ActivatePreviewAsync(target);
                var pagePoint = Mouse.GetPosition(TextCanvas);
                // Boxes are compared in canvas pixels: stored position and measured size times
                // Scale, padded by 3 pixels on every side, and the last matching item in the list
                // wins. Example: X=100 and width 50 at Scale 1.5 span 147 to 228 pixels.
                var item = workspace.Additions.LastOrDefault(itemCandidate => itemCandidate.Page == pageIndex && new Rect(itemCandidate.X * Scale - 3, itemCandidate.Y * Scale - 3, TextAdditionRendering.Measure(itemCandidate).Width * Scale + 6, TextAdditionRendering.Measure(itemCandidate).Height * Scale + 6).Contains(pagePoint));
                // The right-clicked addition becomes the selection only in plain editing mode; in
                // hand, select, table or eraser mode the menu opens with the selection unchanged.
                if (item != null && !HandMode && !selectMode && !tableMode && !eraserMode) { selectedId = item.Id; ClearTextSelection(); SyncStyle(); DrawAdditions(); UpdateControls(); }
            }
            BuildDocumentContextMenu();
            DocumentToolsMenu.PlacementTarget = DocumentScroll;
            DocumentToolsMenu.Placement = e.CursorLeft >= 0 ? PlacementMode.MousePoint : PlacementMode.Center;
            DocumentToolsMenu.IsOpen = true;
        }
        catch (Exception exception) { ShowError(exception); }
    }

    /// <summary>
    /// Lets Escape or F11 leave full screen while the context menu holds keyboard focus; other
    /// keys, or these keys outside full screen, reach the menu as usual.
    /// </summary>
    private void DocumentMenu_KeyDown(object sender, KeyEventArgs e)
    {
        if (!IsFullScreen || !(e.Key is Key.Escape or Key.F11)) return;
        e.Handled = true; DocumentToolsMenu.IsOpen = false; ExitFullScreen();
    }

    /// <summary>
    /// Items that mirror a toolbar button copy that button's IsEnabled, so they are only as current
    /// as the last UpdateControls run.
    /// </summary>
    private void BuildDocumentContextMenu()
    {
        // documentReady needs an open document and no running operation; contentEditable also
        // requires no restriction and gates the items that change page content.
        var documentReady = workspace.PageCount > 0 && !busy; var contentEditable = documentReady && restriction is null;
        DocumentToolsMenu.Items.Clear();
        DocumentToolsMenu.Items.Add(ContextItem("reading", "Lettura", ReadingMode_Click, !busy, ReadingLinks, "Icon.Document"));
        DocumentToolsMenu.Items.Add(ContextItem("hand", "Mano · Sposta documento", HandMode_Click, documentReady, HandMode, "Icon.Hand"));
        DocumentToolsMenu.Items.Add(ContextItem("select", "Seleziona testo PDF", SelectMode_Click, documentReady && workspace.AllowsContentCopy, selectMode, "Icon.Select"));
        DocumentToolsMenu.Items.Add(ContextItem("table", "Copia tabella…", TableModeMenu_Click, documentReady && workspace.AllowsContentCopy, tableMode, "Icon.Table"));
        DocumentToolsMenu.Items.Add(ContextItem("ocr", "Riconosci testo (OCR)…", OcrTool_Click, documentReady && workspace.AllowsContentCopy && restriction is null, false, "Icon.Select"));
        var text = ContextItem("text", "Testo", iconKey: "Icon.Text"); text.Items.Add(ContextItem("insert-text", "Inserisci testo", TextMode_Click, contentEditable, textMode && pendingCodedText is null)); text.Items.Add(ContextItem("text-options", "Font, dimensione e colore…", TextToolsMenu_Click, !busy)); DocumentToolsMenu.Items.Add(text);
        // Each stored coded text becomes one entry keyed by its Id. The lambda captures that
        // iteration's item, so each click prepares its own text, and the entry shows checked while
        // that text is pending.
        var codes = ContextItem("coded", "Testi codificati", iconKey: "Icon.Codes"); foreach (var item in codedTextLibrary.Items) { codes.Items.Add(ContextItem("coded-" + item.Id, item.Code, (_, _) => PrepareCodedText(item.Text), contentEditable, pendingCodedText == item.Text)); }
        // An empty library still shows a disabled placeholder, so the submenu is never empty apart
        // from the management entry.
        if (codedTextLibrary.Items.Count == 0) codes.Items.Add(ContextItem("no-texts", "Nessun testo memorizzato", isEnabled: false));
        codes.Items.Add(new Separator()); codes.Items.Add(ContextItem("coded-options", "Gestisci testi codificati…", CodedTextsMenu_Click, true)); DocumentToolsMenu.Items.Add(codes);
        DocumentToolsMenu.Items.Add(LibraryContextMenu(false, contentEditable));
        DocumentToolsMenu.Items.Add(LibraryContextMenu(true, contentEditable));
        var eraser = ContextItem("eraser", "Gomma", iconKey: "Icon.Eraser"); eraser.Items.Add(ContextItem("eraser-mode", "Seleziona area da cancellare", EraserMode_Click, contentEditable, eraserMode)); eraser.Items.Add(ContextItem("eraser-apply", "Cancella area selezionata", ApplyEraser_Click, ApplyEraserButton.IsEnabled)); eraser.Items.Add(ContextItem("eraser-clear", "Annulla selezione area", ClearEraser_Click, ClearEraserButton.IsEnabled)); DocumentToolsMenu.Items.Add(eraser);
        var rotation = ContextItem("rotation", "Rotazione", iconKey: "Icon.Rotate"); rotation.Items.Add(ContextItem("rotate-left", "Pagina · 90° a sinistra", (_, _) => _ = RotateAsync(-90, false), contentEditable)); rotation.Items.Add(ContextItem("rotate-right", "Pagina · 90° a destra", (_, _) => _ = RotateAsync(90, false), contentEditable)); rotation.Items.Add(ContextItem("rotate-all-left", "Tutte le pagine · 90° a sinistra", (_, _) => _ = RotateAsync(-90, true), contentEditable)); rotation.Items.Add(ContextItem("rotate-all-right", "Tutte le pagine · 90° a destra", (_, _) => _ = RotateAsync(90, true), contentEditable)); DocumentToolsMenu.Items.Add(rotation);
        var pages = ContextItem("pages", "Pagine", iconKey: "Icon.Pages"); pages.Items.Add(ContextItem("pages-blank", "Inserisci pagine vuote", AddBlankPages_Click, AddBlankPagesButton.IsEnabled)); pages.Items.Add(ContextItem("pages-import", "Aggiungi pagine da PDF…", ImportPages_Click, ImportPagesButton.IsEnabled)); pages.Items.Add(ContextItem("pages-delete", "Elimina pagine…", DeletePages_Click, DeletePagesButton.IsEnabled)); pages.Items.Add(ContextItem("pages-options", "Posizione e numero di pagine…", PagesMenu_Click, true)); DocumentToolsMenu.Items.Add(pages);
        DocumentToolsMenu.Items.Add(ContextItem("electronic-signature", "Firma elettronica…", ElectronicSignature_Click, ElectronicSignatureButton.IsEnabled, false, "Icon.Certificate")); DocumentToolsMenu.Items.Add(new Separator());
        // InputGestureText only displays the shortcut label next to the entry; it registers no key
        // binding.
        var edit = ContextItem("edit", "Modifica", iconKey: "Icon.Undo"); edit.Items.Add(ContextItem("undo", "Annulla", Undo_Click, UndoButton.IsEnabled)); ((MenuItem)edit.Items[^1]).InputGestureText = "Ctrl+Z"; edit.Items.Add(ContextItem("redo", "Ripeti", Redo_Click, RedoButton.IsEnabled)); ((MenuItem)edit.Items[^1]).InputGestureText = "Ctrl+Y"; edit.Items.Add(new Separator()); edit.Items.Add(ContextItem("copy-table", "Anteprima e copia tabella…", CopyTable_Click, CopyTableButton.IsEnabled)); edit.Items.Add(ContextItem("copy-text", "Copia testo selezionato", CopyText_Click, CopyTextButton.IsEnabled)); edit.Items.Add(ContextItem("edit-object", "Modifica oggetto selezionato…", EditText_Click, EditTextButton.IsEnabled)); edit.Items.Add(ContextItem("delete-object", "Elimina oggetto selezionato", DeleteText_Click, DeleteTextButton.IsEnabled)); DocumentToolsMenu.Items.Add(edit);
        var view = ContextItem("view", "Visualizzazione", iconKey: "Icon.Pages"); view.Items.Add(ContextItem("fullscreen", IsFullScreen ? "Esci dallo schermo intero" : "Schermo intero", FullScreen_Click, isChecked: IsFullScreen)); ((MenuItem)view.Items[^1]).InputGestureText = "F11"; view.Items.Add(ContextItem("zoom-in", "Aumenta zoom", ZoomIn_Click, documentReady)); view.Items.Add(ContextItem("zoom-out", "Riduci zoom", ZoomOut_Click, documentReady)); view.Items.Add(ContextItem("fit", "Adatta alla larghezza", Fit_Click, documentReady)); view.Items.Add(ContextItem("search", "Cerca nel documento…", SearchMenu_Click, documentReady && workspace.AllowsContentCopy)); view.Items.Add(ContextItem("tools-panel", "Pannello strumenti", ToggleTools_Click, true, !IsFullScreen && ToolsPanel.Visibility == Visibility.Visible)); view.Items.Add(ContextItem("thumbnails-panel", "Miniature", ToggleThumbnails_Click, true, !IsFullScreen && ThumbnailsPanel.Visibility == Visibility.Visible)); DocumentToolsMenu.Items.Add(view);
        var file = ContextItem("document", "Documento", iconKey: "Icon.Document"); file.Items.Add(ContextItem("open", "Apri…", Open_Click, true)); file.Items.Add(ContextItem("save", "Salva", Save_Click, SaveButton.IsEnabled)); file.Items.Add(ContextItem("save-copy", "Salva una copia…", Copy_Click, CopyButton.IsEnabled)); file.Items.Add(ContextItem("finalize", "Salva e Finalizza…", Finalize_Click, FinalizeButton.IsEnabled)); file.Items.Add(ContextItem("working-copy", "Crea copia di lavoro…", WorkingCopy_Click, WorkingCopyMenuItem.IsEnabled)); file.Items.Add(ContextItem("print", "Stampa / Anteprima…", Print_Click, PrintButton.IsEnabled)); file.Items.Add(ContextItem("email", "Invia via email…", Email_Click, EmailMenuItem.IsEnabled)); DocumentToolsMenu.Items.Add(file);
        var export = ContextItem("export", "Esporta");
        var word = ContextItem("Word", "Word · testo e tabelle modificabili…", Export_Click, documentReady && workspace.AllowsContentCopy);
        // Both Word entries carry the tag "Word" and the same handler; the faithful variant is
        // distinguished only by CommandParameter "Faithful".
        var faithfulWord = ContextItem("Word", "Word · aspetto fedele…", Export_Click, documentReady && workspace.AllowsContentCopy); faithfulWord.CommandParameter = "Faithful";
        export.Items.Add(word); export.Items.Add(faithfulWord); export.Items.Add(ContextItem("Pdf", "Adobe PDF…", Export_Click, documentReady));
        export.Items.Add(ContextItem("Text", "Testo TXT…", Export_Click, documentReady && workspace.AllowsContentCopy));
        var archive = ContextItem("archive", "PDF/A · copia visiva", isEnabled: documentReady && workspace.AllowsContentCopy);
        // One entry per PdfArchiveProfile value, tagged with the enum name so ExportArchive_Click
        // can parse it back. The children are enabled unconditionally because the parent's
        // IsEnabled already disables the whole submenu.
        foreach (PdfArchiveProfile profile in Enum.GetValues<PdfArchiveProfile>()) archive.Items.Add(ContextItem(profile.ToString(), PdfArchive.Label(profile) + "…", ExportArchive_Click, true));
        export.Items.Add(archive);
        // "Standard" is the one tag ExportArchive_Click maps to a null profile, meaning a plain
        // PDF copy.
        export.Items.Add(ContextItem("Standard", "Da PDF/A a PDF standard…", ExportArchive_Click, documentReady && workspace.AllowsContentCopy));
        // Export is nested inside the Documento submenu, not added at the top level.
        file.Items.Add(export);
    }

    /// <summary>
    /// A menu entry whose Tag is its key (ExportArchive_Click reads profiles back from it). The
    /// iconKey names a Geometry resource, drawn as the item's icon.
    /// </summary>
    private MenuItem ContextItem(string key, string header, RoutedEventHandler? click = null, bool isEnabled = true, bool isChecked = false, string? iconKey = null)
    {
        var item = new MenuItem { Header = header, Tag = key, IsEnabled = isEnabled, IsChecked = isChecked };
        if (click is not null) item.Click += click;
        // With TryFindResource, a missing or non-Geometry resource just leaves the item without an
        // icon, whereas the Fluent.Text brush goes through FindResource and must exist.
        if (iconKey is not null && TryFindResource(iconKey) is Geometry icon)
            item.Icon = new System.Windows.Shapes.Path { Data = icon, Width = 16, Height = 16, Stretch = Stretch.Uniform, Stroke = (Brush)FindResource("Fluent.Text"), StrokeThickness = 1.2 };
        return item;
    }

    private async void ElectronicSignature_Click(object sender, RoutedEventArgs e)
    {
        if (busy || workspace.PageCount == 0 || !CommitInlineText()) return;
        try
        {
            CancelDrag();
            // The dialog receives the current output with additions built in, not the file on
            // disk, plus the signing client path remembered from the previous signing.
            var dialog = new ElectronicSignatureDialog(workspace.BuildOutput(), CurrentDocumentPath, signingClientPath) { Owner = this };
            dialog.ShowDialog();
            signingClientPath = dialog.ClientPath;
            // A signed file produced by the dialog replaces the open document; closing it without
            // signing leaves the document as it was.
            if (dialog.SignedPath is { } signedPath && File.Exists(signedPath)) await OpenPathAsync(signedPath);
        }
        catch (Exception exception) { ShowError(exception); }
    }

    private async void Email_Click(object sender, RoutedEventArgs e)
    {
        // composingEmail blocks a second composition while the awaits below keep the window
        // responsive to further clicks.
        if (busy || composingEmail || workspace.PageCount == 0 || !CommitInlineText()) return;
        ApplyStyle();
        composingEmail = true;
        try
        {
            EmailAttachment? attachment = null;
            await RunAsync(async () =>
            {
                EmailComposer.Cleanup();
                attachment = await EmailComposer.PrepareAsync(workspace.BuildOutput(), CurrentDocumentPath);
            });
            // A null attachment, or a window torn down during preparation, ends the flow before
            // any mail client is resolved.
            if (attachment is null || navigationDisposed) return;
            var client = MailClientResolver.Resolve();
            StatusLabel.Text = $"Apertura della composizione in {client.Name}…";
            var result = await composeEmail(attachment, client);
            // The window may be closing by the time the client returns, so status and error
            // updates are skipped then.
            if (navigationDisposed || closingRequested) return;
            // Every outcome, including cancellation, leaves the open document untouched; only the
            // status text differs.
            StatusLabel.Text = result switch
            {
                ComposeResult.Cancelled => "Composizione email annullata · Il documento è invariato",
                ComposeResult.DraftOpened => $"Bozza con PDF aperta in {client.Name} · Alcuni client la mostrano come messaggio da modificare",
                ComposeResult.ComposerOpened or ComposeResult.NotesComposed => $"Nuova email con PDF aperta in {client.Name} · Completa destinatari e invio nel client di posta",
                _ => $"Composizione in {client.Name} terminata · Il documento è invariato"
            };
        }
        catch (Exception exception)
        {
            if (!navigationDisposed && !closingRequested) ShowError(exception);
        }
        finally
        {
            // The flag is cleared even on failure, so a failed compose never locks out later
            // attempts.
            composingEmail = false;
            if (!navigationDisposed && !closingRequested) UpdateControls();
        }
    }

    private void EraserMode_Click(object sender, RoutedEventArgs e)
    {
        if (busy || workspace.PageCount == 0 || restriction is not null || !CommitInlineText()) return;
        // The new state is computed before the cleanup calls so they cannot change it. Other
        // modes, pending stamp, coded text and selections are then cleared so only the eraser or
        // reading tool remains active.
        var enabled = !eraserMode; CancelDrag(); StopTable(); eraserMode = enabled; RememberTool(enabled ? DocumentTool.Eraser : DocumentTool.Reading); textMode = selectMode = false; pendingStamp = null; pendingCodedText = null; selectedId = null; ClearTextSelection(); DrawAdditions(); UpdateControls(); if (enabled) TextCanvas.Focus();
        StatusLabel.Text = enabled ? "Gomma · Trascina sulla pagina, poi premi Canc o Cancella area · Esc per uscire" : "Modalità lettura";
    }

    /// <summary>
    /// Converts canvas pixels to page points. Dividing by Scale undoes zoom, and the clamp limit is
    /// the page size times 72/96. Example: an 816-unit width gives a limit of 612, so a drag past
    /// the right edge stops there.
    /// </summary>
    private Point EraserPoint(Point point)
    {
        var size = workspace.PageSize(pageIndex);
        return new Point(Math.Clamp(point.X / Scale, 0, size.Width * 72.0 / 96.0), Math.Clamp(point.Y / Scale, 0, size.Height * 72.0 / 96.0));
    }

    private void BeginEraserSelection(Point point)
    {
        if (restriction is not null) return;
        // Capturing the mouse keeps move and release events on TextCanvas when the pointer leaves
        // it mid-drag.
        eraserStart = EraserPoint(point); eraserArea = null; TextCanvas.Focus(); TextCanvas.CaptureMouse(); DrawAdditions(); UpdateControls();
    }

    private void UpdateEraserSelection(Point point)
    {
        if (eraserStart is not { } start) return;
        // Building Rect from two points normalises direction, so dragging up or left still yields
        // a positive width and height.
        eraserArea = new Rect(start, EraserPoint(point)); DrawAdditions(); UpdateControls();
    }

    private void FinishEraserSelection(Point point)
    {
        UpdateEraserSelection(point); eraserStart = null; TextCanvas.ReleaseMouseCapture();
        // A selection under one point in either dimension is treated as a click and discarded.
        if (eraserArea is { } selected && (selected.Width < 1 || selected.Height < 1)) eraserArea = null;
        DrawAdditions(); UpdateControls();
        StatusLabel.Text = eraserArea is null ? "Gomma · Trascina per selezionare un’area" : "Area selezionata · Premi Canc o Cancella area · Esc annulla";
    }

    private void CancelEraserSelection()
    {
        eraserStart = null; eraserArea = null;
    }

    private void StopEraser()
    {
        eraserMode = false; CancelEraserSelection(); if (TextCanvas.IsMouseCaptured) TextCanvas.ReleaseMouseCapture();
    }

    private void DrawEraserSelection()
    {
        if (!eraserMode || eraserArea is not { } area) return;
        // The overlay ignores hit-testing so clicks and new drags still reach TextCanvas
        // underneath it.
        var rectangle = new Rectangle { Width = area.Width * Scale, Height = area.Height * Scale, Fill = new SolidColorBrush(Color.FromArgb(65, 179, 11, 0)), Stroke = Brushes.Firebrick, StrokeThickness = 1, StrokeDashArray = [4, 3], IsHitTestVisible = false };
        // The area is stored in page points and multiplied by Scale here to place it in canvas
        // pixels.
        Canvas.SetLeft(rectangle, area.X * Scale); Canvas.SetTop(rectangle, area.Y * Scale); TextCanvas.Children.Add(rectangle);
    }

    private async void ApplyEraser_Click(object sender, RoutedEventArgs e) => await ApplyEraserAsync();

    private async Task ApplyEraserAsync()
    {
        // Requires a finished drag (eraserStart cleared) and the same one-point minimum size that
        // FinishEraserSelection enforces.
        if (busy || !eraserMode || eraserStart is not null || eraserArea is not { } area || area.Width < 1 || area.Height < 1 || restriction is not null || !CommitInlineText()) return;
        await RunAsync(async () =>
        {
            // Scroll offsets are captured before re-rendering and restored afterwards, so the view
            // stays on the erased region.
            await SuspendScrollAsync(); var vertical = DocumentScroll.VerticalOffset; var horizontal = DocumentScroll.HorizontalOffset;
            // Search results, page strip and thumbnails are reset because the erased page's
            // content has changed.
            StatusLabel.Text = "Cancellazione dell’area…"; await workspace.EraseAreaAsync(pageIndex, area); CancelEraserSelection(); selectedId = null; ClearTextSelection(); InvalidateSearch(); ResetPageStrip(); ResetThumbnails(); await RenderAsync(); DocumentScroll.ScrollToVerticalOffset(vertical); DocumentScroll.ScrollToHorizontalOffset(horizontal);
            StatusLabel.Text = "Area cancellata · Ctrl+Z annulla · Ctrl+S salva · Seleziona un’altra area o premi Esc";
        });
    }

    /// <summary>
    /// Unlike applying, clearing runs without busy or mode checks and does not commit inline text.
    /// </summary>
    private void ClearEraser_Click(object sender, RoutedEventArgs e) { CancelDrag(); DrawAdditions(); UpdateControls(); StatusLabel.Text = "Selezione gomma annullata"; }

    private async void ExportArchive_Click(object sender, RoutedEventArgs e)
    {
        if (busy || workspace.PageCount == 0 || !CommitInlineText()) return;
        // The Tag set by ContextItem is either a PdfArchiveProfile name or "Standard"; any other
        // tag makes Enum.Parse throw.
        var tag = ((MenuItem)sender).Tag as string;
        var profile = tag == "Standard" ? (PdfArchiveProfile?)null : Enum.Parse<PdfArchiveProfile>(tag!);
        // Only archive profiles ask for confirmation, since those copies hold page images; the
        // standard export proceeds straight to the save dialog.
        if (profile is not null && MessageBox.Show(this, "La copia PDF/A conserva l’aspetto delle pagine come immagini. Testo ricercabile, link interattivi e allegati restano nel PDF originale.", "Copia visiva PDF/A", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) return;
        var label = profile is null ? "PDF standard" : PdfArchive.Label(profile.Value);
        // Slashes in the label become hyphens so it can sit in a file name. Example: "Report.pdf"
        // with "PDF standard" suggests "Report - PDF standard.pdf" in the same folder.
        var dialog = new SaveFileDialog { Title = "Esporta " + label, Filter = "Documento PDF|*.pdf", DefaultExt = ".pdf", AddExtension = true, OverwritePrompt = true, InitialDirectory = System.IO.Path.GetDirectoryName(CurrentDocumentPath), FileName = System.IO.Path.GetFileNameWithoutExtension(CurrentDocumentPath) + " - " + label.Replace('/', '-') + ".pdf" };
        // The dialog itself is passed on so the export uses the path the user chose.
        if (dialog.ShowDialog(this) != true) return; await RunAsync(() => ExportArchiveCopyAsync(label, dialog, profile));
    }
}
